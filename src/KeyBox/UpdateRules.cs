/*
 * Checks a fixed HTTPS address for a release manifest, downloads and verifies a newer KeyBox.exe
 * into a fresh temp folder, and later hands that folder to a separate helper process that swaps
 * the executable. UpdateRules holds the checks shared with the helper. Parse rejects a manifest
 * whose version, URL, size or hash fall outside fixed bounds. Verify ties a file to that manifest
 * by length, SHA-256, assembly name and version. AutoUpdater runs Check on a timer thread, and a
 * successful check publishes PendingFolder, which Apply later consumes by starting
 * KeyBoxUpdater.exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace KeyBox
{
    /// <summary>
    /// Properties are filled straight from the manifest JSON and stay unchecked until Parse
    /// validates them.
    /// </summary>
    public sealed class ReleaseInfo
    {
        public string version { get; set; }
        public string url { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
    }

    public static class UpdateRules
    {
        public static ReleaseInfo Parse(string json)
        {
            var info = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<ReleaseInfo>(json);
            Version parsed;
            Uri release;
            // Every rule must hold or the manifest is rejected. The version must parse, and the
            // url must be absolute https on updates.example with the default port, no user info
            // and a path under /ver/keybox/. Size must be from 1 byte to 20 MiB (20971520 = 20 ×
            // 1024 × 1024), and sha256 must be exactly 64 hex digits in either case.
            if (info == null || !Version.TryParse(info.version, out parsed) ||
                !Uri.TryCreate(info.url, UriKind.Absolute, out release) || release.Scheme != "https" ||
                release.Host != "updates.example" || !release.IsDefaultPort ||
                !release.AbsolutePath.StartsWith("/ver/keybox/", StringComparison.Ordinal) ||
                !String.IsNullOrEmpty(release.UserInfo) || info.size < 1 || info.size > 20971520 ||
                info.sha256 == null || !Regex.IsMatch(info.sha256, "^[a-fA-F0-9]{64}$"))
                throw new InvalidDataException("Invalid update manifest.");
            return info;
        }

        public static string Hash(string file)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var input = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
        }

        public static void Verify(string file, ReleaseInfo info)
        {
            // The length check runs first, so a wrong-sized file fails without being hashed. The
            // hash is compared ignoring case because Parse accepts uppercase digits.
            if (new FileInfo(file).Length != info.size ||
                !String.Equals(Hash(file), info.sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Update checksum mismatch.");
            // GetAssemblyName throws for a file that is not a .NET assembly. The version must
            // equal the manifest's exactly, so a manifest naming a different version than the
            // built file is rejected.
            var name = AssemblyName.GetAssemblyName(file);
            if (name.Name != "KeyBox" || name.Version != new Version(info.version))
                throw new InvalidDataException("Update version mismatch.");
        }
    }

    internal sealed class AutoUpdater : IDisposable
    {
        private System.Threading.Timer timer;
        /// <summary>
        /// This is 0 when idle and 1 while Check runs, and it is swapped atomically so overlapping
        /// timer callbacks skip instead of running together.
        /// </summary>
        private int busy;
        private volatile bool disposed;

        /// <summary>
        /// Check sets this only after a verified download, and Apply clears it. While it is
        /// non-null, further checks do nothing.
        /// </summary>
        internal volatile string PendingFolder;

        internal AutoUpdater()
        {
            // The first check runs after 15 seconds, then every 6 hours (6 × 60 × 60 × 1000 =
            // 21,600,000 ms).
            timer = new System.Threading.Timer(Check, null, 15000, 6 * 60 * 60 * 1000);
        }

        internal static void Log(string text)
        {
            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "KeyBox");
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, "update.log");
                // Deleting the log once it passes 256 KiB keeps it bounded, and any failure is
                // swallowed so logging cannot break an update path.
                if (File.Exists(path) && new FileInfo(path).Length > 262144) File.Delete(path);
                File.AppendAllText(path, DateTime.UtcNow.ToString("s") + " " + text +
                    Environment.NewLine);
            }
            catch { }
        }

        private static void Download(string url, string path, long maximum)
        {
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            // Redirects are refused, so an answer such as 302 fails the status check below instead
            // of being followed.
            request.AllowAutoRedirect = false;
            request.Timeout = 20000;
            request.ReadWriteTimeout = 20000;
            request.UserAgent = "KeyBox-Updater";
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            using (var response = (System.Net.HttpWebResponse)request.GetResponse())
            {
                // ContentLength is -1 when the server sends none, which passes this test; in that
                // case the byte count in the loop enforces maximum.
                if (response.StatusCode != System.Net.HttpStatusCode.OK ||
                    response.ContentLength > maximum)
                    throw new IOException("Unexpected update response.");
                using (var input = response.GetResponseStream())
                using (var output = File.Create(path))
                {
                    var buffer = new byte[16384];
                    var total = 0L;
                    var stopwatch = Stopwatch.StartNew();
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        total += read;
                        // Both limits are checked before each write, so the file never holds more
                        // than maximum bytes. The 120-second total is only checked as chunks
                        // arrive, while a single stalled read is bounded by ReadWriteTimeout.
                        if (total > maximum || stopwatch.ElapsedMilliseconds > 120000)
                            throw new IOException("Update download limit exceeded.");
                        output.Write(buffer, 0, read);
                    }
                }
            }
        }

        private void Check(object unused)
        {
            // The busy exchange comes last, so a skip caused by disposal or a waiting update never
            // sets busy.
            if (disposed || PendingFolder != null || Interlocked.Exchange(ref busy, 1) != 0) return;
            string folder = null;
            try
            {
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls12;
                // Each check uses its own GUID-named folder, so leftovers from an earlier attempt
                // cannot mix in.
                folder = Path.Combine(Path.GetTempPath(), "KeyBoxUpdate-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                var manifestPath = Path.Combine(folder, "update.json");
                Download("https://updates.example/ver/keybox/update.json", manifestPath, 16384);
                var info = UpdateRules.Parse(File.ReadAllText(manifestPath));
                // Returning here still runs finally, which deletes the folder because folder is
                // still non-null.
                if (new Version(info.version) <= Assembly.GetExecutingAssembly().GetName().Version) return;
                var target = Path.Combine(folder, "KeyBox.exe");
                Download(info.url, target, info.size);
                UpdateRules.Verify(target, info);
                // The helper is written beside the staged exe and manifest because it reads
                // update.json and KeyBox.exe from its own directory.
                using (var helper = Assembly.GetExecutingAssembly().GetManifestResourceStream("KeyBoxUpdater.exe"))
                using (var output = File.Create(Path.Combine(folder, "KeyBoxUpdater.exe")))
                    helper.CopyTo(output);
                if (!disposed)
                {
                    // Clearing folder hands ownership to PendingFolder so finally keeps it. If
                    // Dispose ran meanwhile, folder stays set and is deleted.
                    PendingFolder = folder;
                    folder = null;
                }
            }
            catch (Exception ex) { Log(ex.Message); }
            finally
            {
                if (folder != null) Cleanup(folder);
                Interlocked.Exchange(ref busy, 0);
            }
        }

        internal static void Cleanup(string folder)
        {
            try
            {
                foreach (var name in new[] { "update.json", "KeyBox.exe", "KeyBoxUpdater.exe", "ready" })
                    File.Delete(Path.Combine(folder, name));
                // A non-recursive delete fails if any other file remains, and that error is
                // swallowed, leaving the folder in place.
                Directory.Delete(folder, false);
            }
            catch { }
        }

        internal bool Apply()
        {
            var folder = PendingFolder;
            if (folder == null) return false;
            // Clearing this before launch makes a second Apply call return false rather than start
            // another helper.
            PendingFolder = null;
            try
            {
                var updater = Path.Combine(folder, "KeyBoxUpdater.exe");
                // The arguments are the process id followed by the quoted executable path, in the
                // order the helper reads them.
                var start = new ProcessStartInfo(updater, Process.GetCurrentProcess().Id +
                    " \"" + Application.ExecutablePath + "\"");
                start.UseShellExecute = false;
                start.CreateNoWindow = true;
                start.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(start);
                return true;
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                Cleanup(folder);
                return false;
            }
        }

        public void Dispose()
        {
            disposed = true;
            // disposed is set first so a Check already running sees it at its final test and does
            // not publish a folder.
            timer.Dispose();
        }
    }
}
