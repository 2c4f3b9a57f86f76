/*
 * Checks the client download and verification path end to end. Each test builds a Launcher over a
 * fresh empty client folder, starts ClientManager, and polls its state until the run ends. It then
 * compares the files on disk with the fixture's ClientSource byte for byte. The served set holds
 * four files, one of them 2 MiB and paced, so pause and cancel can act mid-download. Verification
 * counts come from the launcher log and show how each file was accepted: from cache, by a fast
 * fingerprint, or by full SHA-256. Tests that add files to ClientSource delete them in finally,
 * because the fixture is shared.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SybeMex.Launcher.Models;
using TestSupport;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>
    /// In the launcher collection these tests run one at a time alongside the other classes in it,
    /// and they all see the same served files.
    /// </summary>
    [Collection("launcher")]
    public class ClientTests
    {
        private readonly LauncherFixture _portal;
        public ClientTests(LauncherFixture portal) { _portal = portal; }

        /// <summary>
        /// Compares whole contents, so a partial or stale file fails even when its size matches.
        /// </summary>
        private void AssertSameAsServed(string clientPath, string relative)
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(_portal.ClientSource, relative)), File.ReadAllBytes(Path.Combine(clientPath, relative)));
        }

        [Fact]
        public void CheckOfAnEmptyFolderDownloadsEveryFile()
        {
            using (var launcher = new Launcher())
            {
                var state = launcher.Check();
                Assert.Equal("ready", state.Phase);
                Assert.True(state.CanPlay);
                // TotalFiles counts the whole manifest, and a Progress of 100 means every file
                // finished.
                Assert.Equal(4, state.TotalFiles);
                Assert.Equal(100, state.Progress);
                foreach (var file in new[] { "SybeMex.exe", "Data/common.MPQ", "Data/ruRU/locale-ruRU.MPQ", "Data/ruRU/patch-ruRU.MPQ" })
                    AssertSameAsServed(launcher.ClientPath, file);
            }
        }

        [Fact]
        public void SecondCheckPassesFromCacheAndDamagedFileIsDownloadedAgain()
        {
            using (var launcher = new Launcher())
            {
                // The first check downloads all four files. The unchanged write time of the big
                // file then shows that the second check accepted it from cache without rewriting
                // it.
                launcher.Check();
                var stamp = File.GetLastWriteTimeUtc(Path.Combine(launcher.ClientPath, "Data", "ruRU", "patch-ruRU.MPQ"));
                Assert.Equal("ready", launcher.Check().Phase);
                // The counts read as files, cached, fast, full SHA-256.
                Assert.Equal("4 files, 4 cached, 0 fast, 0 full SHA-256", Launcher.LastVerification());
                Assert.Equal(stamp, File.GetLastWriteTimeUtc(Path.Combine(launcher.ClientPath, "Data", "ruRU", "patch-ruRU.MPQ")));

                // Overwriting common.MPQ changes its size and time, so the cache no longer accepts
                // it. It is hashed in full, fails, and is downloaded again, while the other three
                // stay cached.
                File.WriteAllText(Path.Combine(launcher.ClientPath, "Data", "common.MPQ"), "broken data");
                Assert.Equal("ready", launcher.Check().Phase);
                Assert.Equal("4 files, 3 cached, 0 fast, 1 full SHA-256", Launcher.LastVerification());
                AssertSameAsServed(launcher.ClientPath, "Data/common.MPQ");
            }
        }

        [Fact]
        public void LargeFileCopiedByHandPassesByItsFingerprint()
        {
            string big = Path.Combine(_portal.ClientSource, "Data", "ruRU", "huge-ruRU.MPQ");
            // A patterned file of 5 MiB plus 123 bytes added to the served set, so the manifest
            // now lists five files.
            File.WriteAllBytes(big, Enumerable.Range(0, 5 * 1024 * 1024 + 123).Select(i => (byte)(i * 31 % 251)).ToArray());
            try
            {
                using (var launcher = new Launcher())
                {
                    // Copies every served file into the client folder at its relative path, so
                    // nothing is in the launcher's cache.
                    foreach (var file in Directory.GetFiles(_portal.ClientSource, "*", SearchOption.AllDirectories))
                    {
                        string target = launcher.ClientPath + file.Substring(_portal.ClientSource.Length);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(file, target);
                    }
                    Assert.Equal("ready", launcher.Check().Phase);
                    // With nothing cached, only the large file passes by fast fingerprint, and the
                    // four small ones get a full SHA-256.
                    Assert.Equal("5 files, 0 cached, 1 fast, 4 full SHA-256", Launcher.LastVerification());
                }
            }
            finally { File.Delete(big); }
        }

        [Fact]
        public void MissingLocaleOrUnsafePathEndsInError()
        {
            // English maps to the enGB locale, which the server has not published, so the check
            // ends in error and cannot play.
            using (var english = new Launcher("en"))
            {
                var state = english.Check();
                Assert.Equal("error", state.Phase);
                Assert.False(state.CanPlay);
                Assert.Contains("(enGB) пока не опубликованы", state.Message);
            }
            // A colon in a manifest path is refused before anything is written, which is why the
            // client folder stays empty.
            LauncherFixture.Write(_portal.ClientSource, "Data/bad:name.MPQ", "x");
            try
            {
                using (var launcher = new Launcher())
                {
                    var state = launcher.Check();
                    Assert.Equal("error", state.Phase);
                    Assert.Equal("Небезопасный путь в манифесте: Data/bad:name.MPQ", state.Message);
                    Assert.Empty(Directory.GetFileSystemEntries(launcher.ClientPath));
                }
            }
            finally { File.Delete(Path.Combine(_portal.ClientSource, "Data", "bad:name.MPQ")); }
        }

        [Fact]
        public void PausedDownloadResumesAndFinishes()
        {
            using (var launcher = new Launcher())
            {
                Assert.True(launcher.Client.Start(false));
                // Waiting for the downloading phase makes Pause land mid-transfer on the paced
                // large file.
                launcher.WaitUntil(s => s.Phase == "downloading");
                launcher.Client.Pause();
                Assert.Equal("paused", launcher.Client.GetState().Phase);
                // After 700 ms the phase is still paused and IsRunning is still true: pausing
                // holds the run rather than ending it.
                Thread.Sleep(700);
                var paused = launcher.Client.GetState();
                Assert.Equal("paused", paused.Phase);
                Assert.True(launcher.Client.IsRunning);

                launcher.Client.Resume();
                var state = launcher.Finished();
                Assert.Equal("ready", state.Phase);
                AssertSameAsServed(launcher.ClientPath, "Data/ruRU/patch-ruRU.MPQ");
            }
        }

        [Fact]
        public void CancelKeepsThePartFileThatTheNextCheckResumes()
        {
            using (var launcher = new Launcher())
            {
                // The partial download sits beside its target with a .launcher.part suffix.
                string part = Path.Combine(launcher.ClientPath, "Data", "ruRU", "patch-ruRU.MPQ.launcher.part");
                Assert.True(launcher.Client.Start(false));
                // Cancels only after more than 600 KiB are on disk, so the part file holds a known
                // minimum.
                launcher.WaitUntil(s => File.Exists(part) && new FileInfo(part).Length > 600 * 1024);
                launcher.Client.Cancel();
                var state = launcher.Finished();
                Assert.Equal("cancelled", state.Phase);
                long kept = new FileInfo(part).Length;
                // The part file survives cancel holding at least 1 byte and less than the full 2
                // MiB.
                Assert.InRange(kept, 1, 2 * 1024 * 1024 - 1);

                Assert.True(launcher.Client.Start(false));
                // before is the first count reported while the large file is downloading.
                long before = launcher.WaitUntil(s => s.Phase == "downloading" && s.CurrentFile == "Data/ruRU/patch-ruRU.MPQ").DownloadedBytes;
                // Paced, a download from zero reports well under 600 KiB at first; a resumed one
                // starts at what the part file holds.
                var first = launcher.WaitUntil(s => s.DownloadedBytes > before || !launcher.Client.IsRunning);
                Assert.True(first.DownloadedBytes - before >= kept, "the first report counts the bytes already in the part file");
                Assert.Equal("ready", launcher.Finished().Phase);
                // A completed download leaves no part file behind.
                Assert.False(File.Exists(part));
                AssertSameAsServed(launcher.ClientPath, "Data/ruRU/patch-ruRU.MPQ");
            }
        }

        [Fact]
        public void LaunchWritesRealmAndLocaleThenStartsTheClient()
        {
            using (var launcher = new Launcher())
            {
                // Arguments saved before the check are what the executable receives.
                var settings = launcher.Settings.Settings;
                settings.LaunchArguments = "-console";
                launcher.Settings.SaveSettings(settings);
                Assert.Equal("ready", launcher.Check().Phase);
                string exe = Path.Combine(launcher.ClientPath, "SybeMex.exe");
                // The served executable is a shell script, so it needs the exec bit to start. It
                // writes its working folder and its arguments to launched.txt.
                Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();

                Assert.Equal(exe, launcher.Client.LaunchGame());
                string marker = Path.Combine(launcher.ClientPath, "launched.txt");
                launcher.WaitUntil(s => File.Exists(marker) && File.ReadAllText(marker).Length > 0);
                // The game runs from the client folder and receives the saved arguments.
                Assert.Equal(launcher.ClientPath + " -console", File.ReadAllText(marker).Trim());
                // realmlist.wtf goes into the locale's Data folder with CRLF endings, and
                // WTF/Config.wtf gets realmlist and locale lines.
                Assert.Equal("Set realmlist \"logon.realm.example\"\r\n", File.ReadAllText(Path.Combine(launcher.ClientPath, "Data", "ruRU", "realmlist.wtf")));
                Assert.Equal(new[] { "SET realmlist \"logon.realm.example\"", "SET locale \"ruRU\"" },
                    File.ReadAllLines(Path.Combine(launcher.ClientPath, "WTF", "Config.wtf")));
            }
        }
    }
}
