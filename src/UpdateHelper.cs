/*
 * Runs from the staged update folder as a separate process, waits for the running KeyBox to exit,
 * then swaps in the staged executable and confirms the new one starts. Both the staged file and
 * the copy placed next to the target are re-checked against update.json with the shared
 * UpdateRules. The old executable is kept as .previous until the new process creates the ready
 * file. Any failure after the swap restores it, and any failure relaunches whatever executable is
 * in place.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

static class UpdateHelper
{
    [STAThread]
    static void Main(string[] args)
    {
        string target = null, backup = null, copy = null;
        bool replaced = false;
        Process child = null;
        try
        {
            if (args.Length != 2) return;
            target = Path.GetFullPath(args[1]);
            if (!String.Equals(Path.GetFileName(target), "KeyBox.exe", StringComparison.OrdinalIgnoreCase)) return;
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var info = KeyBox.UpdateRules.Parse(File.ReadAllText(Path.Combine(folder, "update.json")));
            var staged = Path.Combine(folder, "KeyBox.exe");
            KeyBox.UpdateRules.Verify(staged, info);
            try
            {
                using (var parent = Process.GetProcessById(Int32.Parse(args[0])))
                {
                    // The id must belong to a process running the target path, and that process
                    // must exit within 30 seconds; otherwise the helper quits without touching the
                    // target.
                    if (!String.Equals(parent.MainModule.FileName, target, StringComparison.OrdinalIgnoreCase) ||
                        !parent.WaitForExit(30000)) return;
                }
            }
            catch (ArgumentException) { }
            // This refuses to replace an executable that is already at or above the manifest
            // version.
            if (AssemblyName.GetAssemblyName(target).Version >= new Version(info.version)) return;
            copy = target + ".new";
            backup = target + ".previous";
            File.Copy(staged, copy, true);
            // Verifying the copy, not just the staged file, checks the exact bytes that
            // File.Replace will move into place.
            KeyBox.UpdateRules.Verify(copy, info);
            File.Replace(copy, target, backup, true);
            replaced = true;
            var ready = Path.Combine(folder, "ready");
            var start = new ProcessStartInfo(target, "/update-ready \"" + ready + "\"");
            start.UseShellExecute = false;
            start.WorkingDirectory = Path.GetDirectoryName(target);
            child = Process.Start(start);
            var ok = false;
            // The loop polls every 100 ms for up to 150 rounds, about 15 seconds, and stops early
            // if the new process exits without writing the ready file.
            for (var i = 0; i < 150 && !child.HasExited; i++)
            {
                if (File.Exists(ready)) { ok = true; break; }
                Thread.Sleep(100);
            }
            if (!ok) throw new IOException("Updated process did not become ready.");
            using (var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\KeyBox", true))
                if (key != null && String.Equals(Convert.ToString(key.GetValue("InstallLocation")),
                    Path.GetDirectoryName(target), StringComparison.OrdinalIgnoreCase))
                    key.SetValue("DisplayVersion", info.version);
            KeyBox.AutoUpdater.Log("Updated to " + info.version);
            try { File.Delete(backup); } catch { }
        }
        catch (Exception ex)
        {
            KeyBox.AutoUpdater.Log("Update failed: " + ex.Message);
            try
            {
                // replaced is true only after File.Replace has succeeded, so backup then holds the
                // old executable to restore.
                if (replaced)
                {
                    if (child != null && !child.HasExited)
                    {
                        child.Kill();
                        child.WaitForExit(5000);
                    }
                    File.Copy(backup, target, true);
                }
                if (target != null && File.Exists(target))
                {
                    var start = new ProcessStartInfo(target);
                    start.UseShellExecute = true;
                    Process.Start(start);
                }
            }
            catch (Exception recovery)
            {
                KeyBox.AutoUpdater.Log("Recovery failed: " + recovery.Message);
            }
        }
        finally
        {
            try { if (copy != null) File.Delete(copy); } catch { }
            // The staged files are removed on every path, so this folder cannot be applied again.
            foreach (var name in new[] { "KeyBox.exe", "update.json", "ready" })
                try { File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name)); } catch { }
        }
    }
}
