/*
 * Shared helpers for the test classes. They locate the referenced build and the release build
 * named by KEYBOX_RELEASE, write manifests, stage update folders the way Check does, start
 * processes and poll for conditions. The assembly attribute below runs tests one at a time, since
 * they share the log file, the served build and the registry key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KeyBox.Tests
{
    /// <summary>
    /// KeyBox.exe 1.0.0.0 as this project references it, the 2.0.0.0 release that tests/run
    /// builds, and the steps the tests share.
    /// </summary>
    static class Builds
    {
        internal static readonly string Current = typeof(AutoUpdater).Assembly.Location;
        /// <summary>
        /// KEYBOX_RELEASE must be set. Path.Combine throws on a null part, which fails the type
        /// initializer and every test that touches Builds.
        /// </summary>
        internal static readonly string Release = Path.Combine(
            Environment.GetEnvironmentVariable("KEYBOX_RELEASE"), "KeyBox.exe");
        internal static readonly string LogPath = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "KeyBox", "update.log");

        internal static string NewFolder()
        {
            // The N format gives 32 hex digits without hyphens, so each call gets a fresh folder,
            // and nothing here deletes it.
            var folder = Path.Combine(Path.GetTempPath(), "KeyBoxTest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static string Manifest(string file, string version)
        {
            // Hash and size come from file, but the version is the caller's, so a test can pair
            // one build with another build's manifest or version.
            return "{\"version\":\"" + version + "\",\"url\":\"https://updates.example/ver/keybox/KeyBox.exe\"," +
                "\"sha256\":\"" + UpdateRules.Hash(file) + "\",\"size\":" + new FileInfo(file).Length + "}";
        }

        /// <summary>
        /// A folder as Check stages it: the build, its manifest and the helper from KeyBox's resource.
        /// </summary>
        internal static string Stage(string build, string manifest)
        {
            var folder = NewFolder();
            File.Copy(build, Path.Combine(folder, "KeyBox.exe"));
            File.WriteAllText(Path.Combine(folder, "update.json"), manifest);
            using (var helper = typeof(AutoUpdater).Assembly.GetManifestResourceStream("KeyBoxUpdater.exe"))
            using (var output = File.Create(Path.Combine(folder, "KeyBoxUpdater.exe")))
                helper.CopyTo(output);
            return folder;
        }

        internal static Process Start(string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments);
            start.UseShellExecute = false;
            return Process.Start(start);
        }

        internal static string LogText()
        {
            return File.Exists(LogPath) ? File.ReadAllText(LogPath) : "";
        }

        internal static bool WaitFor(Func<bool> done, int milliseconds)
        {
            var stopwatch = Stopwatch.StartNew();
            // Checks done before each 100 ms sleep, so a condition that is already true returns at
            // once. It returns false once more than the given milliseconds have passed.
            while (!done())
            {
                if (stopwatch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
