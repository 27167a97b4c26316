/*
 * Unit tests for the update rules. Parse is tried on one valid manifest and on variants that each
 * break a single rule, and Verify on the referenced build. The log's line format and reset are
 * tested, and so is the /update-ready start, which creates a file once the window shows.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace KeyBox.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// The hash mixes lower and upper case hex, so Parse accepts either case. Each InlineData
        /// below edits one spot of this text.
        /// </summary>
        const string Valid = "{\"version\":\"2.0.0.0\",\"url\":\"https://updates.example/ver/keybox/KeyBox.exe\"," +
            "\"sha256\":\"0123456789abcdef0123456789abcdef0123456789abcdef0123456789ABCDEF\",\"size\":20971520}";

        [Fact]
        public void ParseAcceptsAValidManifest()
        {
            Assert.Equal("2.0.0.0", UpdateRules.Parse(Valid).version);
        }

        [Theory]
        [InlineData("https:", "http:")]
        [InlineData("updates.example", "updates.example.net")]
        [InlineData("example/", "example:8443/")]
        [InlineData("/ver/keybox/", "/ver/other/")]
        [InlineData("https://", "https://user@")]
        [InlineData("20971520}", "0}")]
        [InlineData("20971520}", "20971521}")]
        [InlineData("ABCDEF", "ABCDEG")]
        [InlineData("ABCDEF", "ABCDE")]
        [InlineData("2.0.0.0", "2.x")]
        [InlineData("\"0123456789abcdef0123456789abcdef0123456789abcdef0123456789ABCDEF\"", "null")]
        public void ParseRejectsEachBrokenRule(string from, string to)
        {
            // Each pair changes one field: the scheme, host, port, path or user info, a size of 0
            // or 20971521, a non-hex or 63-digit hash, a non-numeric version, or a null hash.
            Assert.Throws<InvalidDataException>(() => UpdateRules.Parse(Valid.Replace(from, to)));
        }

        static ReleaseInfo Info(Action<ReleaseInfo> change)
        {
            // Starts from a manifest that matches the referenced build exactly, so each caller's
            // change is the only mismatch.
            var info = UpdateRules.Parse(Builds.Manifest(Builds.Current, "1.0.0.0"));
            change(info);
            return info;
        }

        [Fact]
        public void VerifyAcceptsTheBuildItsManifestNamesAlone()
        {
            UpdateRules.Verify(Builds.Current, Info(info => { }));
            Assert.Throws<InvalidDataException>(() => UpdateRules.Verify(Builds.Current, Info(info => info.size++)));
            Assert.Throws<InvalidDataException>(() => UpdateRules.Verify(Builds.Current,
                Info(info => info.sha256 = new string('0', 64))));
            Assert.Throws<InvalidDataException>(() => UpdateRules.Verify(Builds.Current, Info(info => info.version = "1.0")));
            var text = Path.Combine(Builds.NewFolder(), "KeyBox.exe");
            File.WriteAllText(text, "not an assembly");
            // Size and hash are taken from this text file itself, so the only thing left to reject
            // it is that it is not an assembly.
            Assert.Throws<BadImageFormatException>(() => UpdateRules.Verify(text,
                UpdateRules.Parse(Builds.Manifest(text, "1.0.0.0"))));
        }

        [Fact]
        public void LogAppendsTimestampedLinesAndStartsOverPastTheLimit()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Builds.LogPath));
            // A log this large is past the limit, so the anchored regex requires the two new lines
            // to be the whole file.
            File.WriteAllText(Builds.LogPath, new string('x', 262145));
            AutoUpdater.Log("first");
            AutoUpdater.Log("second");
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d first\r?\n\S+ second\r?\n$", File.ReadAllText(Builds.LogPath));
        }

        [Fact]
        public void StartWithUpdateReadyShowsTheWindowAndCreatesTheFile()
        {
            var ready = Path.Combine(Builds.NewFolder(), "ready");
            using (var keyBox = Builds.Start(Builds.Current, "/update-ready \"" + ready + "\""))
            {
                // The window stays open, so the process is killed whether or not the file appeared
                // within 15 seconds.
                try { Assert.True(Builds.WaitFor(() => File.Exists(ready), 15000)); }
                finally { keyBox.Kill(); }
            }
        }
    }
}
