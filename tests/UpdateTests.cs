/*
 * Integration tests for the update flow. A check against the served build stages a folder only
 * when that build is newer, and Apply hands a staged folder to the helper once. The helper, run as
 * Apply runs it, installs into the folder the Uninstall key names, or else leaves the installed
 * file untouched.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace KeyBox.Tests
{
    /// <summary>
    /// tests/run serves KEYBOX_SERVED through the update stub, which http_proxy points at.
    /// </summary>
    public class UpdateTests
    {
        const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\KeyBox";
        static readonly string Served = Path.Combine(Environment.GetEnvironmentVariable("KEYBOX_SERVED"), "KeyBox.exe");

        [Fact]
        public void CheckStagesANewerRelease()
        {
            File.Copy(Builds.Release, Served, true);
            using (var updater = new AutoUpdater())
            {
                Assert.True(Builds.WaitFor(() => updater.PendingFolder != null, 30000), Builds.LogText());
                foreach (var name in new[] { "update.json", "KeyBox.exe", "KeyBoxUpdater.exe" })
                    Assert.True(File.Exists(Path.Combine(updater.PendingFolder, name)));
                AutoUpdater.Cleanup(updater.PendingFolder);
            }
        }

        [Fact]
        public void CheckStagesNothingFromAReleaseThatIsNotNewer()
        {
            File.Copy(Builds.Current, Served, true);
            // The log is saved first: if it is unchanged afterwards, a release that is not newer
            // wrote no log line.
            var log = Builds.LogText();
            using (var updater = new AutoUpdater())
            {
                // Absence can't be polled for, so the test waits a fixed 20 seconds before
                // asserting that nothing was staged.
                Thread.Sleep(20000);
                Assert.Null(updater.PendingFolder);
            }
            Assert.Empty(Directory.GetDirectories(Path.GetTempPath(), "KeyBoxUpdate-*"));
            Assert.Equal(log, Builds.LogText());
        }

        [Fact]
        public void ApplyStartsTheHelperOnceForAStagedFolder()
        {
            using (var updater = new AutoUpdater())
            {
                Assert.False(updater.Apply());
                var folder = Builds.Stage(Builds.Release, Builds.Manifest(Builds.Release, "2.0.0.0"));
                // Staging by hand skips the download. The second Apply below returns false for the
                // same folder.
                updater.PendingFolder = folder;
                Assert.True(updater.Apply());
                Assert.False(updater.Apply());
                // Given this test's process, which is no KeyBox.exe, the helper only clears the folder.
                Assert.True(Builds.WaitFor(() => !File.Exists(Path.Combine(folder, "update.json")), 15000));
            }
        }

        static string Install()
        {
            // Copies the referenced build into a fresh folder and points the Uninstall key's
            // InstallLocation there, so the helper tests have an install to replace.
            var folder = Builds.NewFolder();
            File.Copy(Builds.Current, Path.Combine(folder, "KeyBox.exe"));
            using (var key = Registry.CurrentUser.CreateSubKey(Uninstall))
                key.SetValue("InstallLocation", folder);
            return Path.Combine(folder, "KeyBox.exe");
        }

        /// <summary>
        /// Runs the helper as Apply does, with the id of a process that has exited.
        /// </summary>
        static void RunHelper(string folder, string target)
        {
            int exited;
            // Starting true and waiting for it yields the id of a process that has already exited,
            // which stands for the helper's parent.
            using (var process = Builds.Start("true", "")) { process.WaitForExit(); exited = process.Id; }
            // The arguments are that id followed by target. Callers pass target as a space and a
            // quoted path, or as empty for no target.
            using (var helper = Builds.Start(Path.Combine(folder, "KeyBoxUpdater.exe"), exited + target))
                Assert.True(helper.WaitForExit(30000));
        }

        static void EndKeyBoxes(string target)
        {
            // pkill -f matches full command lines, so it ends any process started from the install
            // folder, such as a relaunched KeyBox.
            Builds.Start("pkill", "-f " + Path.GetDirectoryName(target)).WaitForExit();
        }

        [Fact]
        public void HelperInstallsTheStagedBuildAndRelaunchesIt()
        {
            var target = Install();
            var folder = Builds.Stage(Builds.Release, Builds.Manifest(Builds.Release, "2.0.0.0"));
            try
            {
                RunHelper(folder, " \"" + target + "\"");
                Assert.Equal(new Version(2, 0, 0, 0), AssemblyName.GetAssemblyName(target).Version);
                Assert.EndsWith("Updated to 2.0.0.0" + Environment.NewLine, Builds.LogText());
                using (var key = Registry.CurrentUser.OpenSubKey(Uninstall))
                    Assert.Equal("2.0.0.0", key.GetValue("DisplayVersion"));
                // After a successful update, the staged folder must no longer hold the build, the
                // manifest or the ready file.
                foreach (var name in new[] { "KeyBox.exe", "update.json", "ready" })
                    Assert.False(File.Exists(Path.Combine(folder, name)));
            }
            finally { EndKeyBoxes(target); }
        }

        [Fact]
        public void HelperKeepsTheInstalledFileOnBadArgumentsOrAChecksumMismatch()
        {
            var target = Install();
            var other = Path.Combine(Path.GetDirectoryName(target), "Other.exe");
            File.Copy(target, other);
            var installed = UpdateRules.Hash(target);
            try
            {
                // First no target at all, then a target other than the file InstallLocation names.
                // The helper must change neither file.
                RunHelper(Builds.Stage(Builds.Release, Builds.Manifest(Builds.Release, "2.0.0.0")), "");
                RunHelper(Builds.Stage(Builds.Release, Builds.Manifest(Builds.Release, "2.0.0.0")), " \"" + other + "\"");
                Assert.Equal(installed, UpdateRules.Hash(other));
                // The manifest is hashed from the referenced build while the staged file is the
                // release, so the checksum fails and the log records it.
                RunHelper(Builds.Stage(Builds.Release, Builds.Manifest(Builds.Current, "2.0.0.0")), " \"" + target + "\"");
                Assert.Equal(installed, UpdateRules.Hash(target));
                Assert.EndsWith("Update failed: Update checksum mismatch." + Environment.NewLine, Builds.LogText());
            }
            finally { EndKeyBoxes(target); }
        }
    }
}
