/*
 * Exercises UpdateManager against the 2.1.0 launcher update that the fixture serves. It parses the
 * manifest, downloads and hash-checks the files into a staging folder, and runs the generated
 * apply-update.ps1 to replace an install folder. Check compares the manifest with ApiClient's
 * assembly version, so the served 2.1.0 counts as newer. The apply script runs on its own, so the
 * tests poll apply-update.log and started.txt. started.txt shows which launcher script was
 * restarted, old or new.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SybeMex.Launcher;
using SybeMex.Launcher.Services;
using TestSupport;
using Xunit;

namespace Launcher.Tests
{
    [Collection("launcher")]
    public class UpdateTests
    {
        private readonly LauncherFixture _portal;
        public UpdateTests(LauncherFixture portal) { _portal = portal; }

        /// <summary>The check that LauncherBridge.CheckLauncherUpdate makes, against this assembly's version.</summary>
        private static async Task<UpdateManager.Manifest> Check(Launcher launcher)
        {
            // Available depends on the assembly version being below the served 2.1.0.
            return launcher.Updates.Parse(await launcher.Api.GetUpdateAsync(), typeof(ApiClient).Assembly.GetName().Version);
        }

        [Fact]
        public async Task NewerVersionIsFoundAndStagedWithMatchingFiles()
        {
            using (var launcher = new Launcher())
            {
                var manifest = await Check(launcher);
                Assert.True(manifest.Available);
                Assert.Equal(new Version(2, 1, 0), manifest.Version);
                // The staged Payload folder holds the files at their relative paths.
                var staged = await launcher.Updates.DownloadAsync(manifest);
                foreach (var file in new[] { "SybeMex Launcher.exe", "lib/Helper.dll" })
                    Assert.Equal(File.ReadAllBytes(Path.Combine(_portal.UpdateSource, file)), File.ReadAllBytes(Path.Combine(staged.Payload, file)));
            }
        }

        [Fact]
        public async Task BadHashRemovesTheStagingFolder()
        {
            string helper = Path.Combine(_portal.UpdateSource, "lib", "Helper.dll");
            using (var launcher = new Launcher())
            {
                var manifest = await Check(launcher);
                string updates = Path.Combine(SettingsStore.DataDirectory, "Updates");
                // Counting staging folders first shows that the failed download leaves none
                // behind.
                int before = Directory.Exists(updates) ? Directory.GetDirectories(updates).Length : 0;
                // Changing Helper.dll after the manifest was read makes the downloaded bytes miss
                // the listed hash. The finally block restores the file for later tests.
                File.WriteAllText(helper, "helper 6.6.6");
                try
                {
                    var error = await Assert.ThrowsAsync<InvalidOperationException>(() => launcher.Updates.DownloadAsync(manifest));
                    Assert.Equal("Контрольная сумма скачанного файла не совпадает: lib/Helper.dll", error.Message);
                    Assert.Equal(before, Directory.GetDirectories(updates).Length);
                }
                finally { File.WriteAllText(helper, "helper 2.1.0"); }
            }
        }

        [Fact]
        public async Task ScheduledScriptAppliesTheUpdateAndStartsTheNewLauncher()
        {
            using (var launcher = new Launcher())
            {
                var staged = await launcher.Updates.DownloadAsync(await Check(launcher));
                // The apostrophe tests the script's quoting: PowerShell single-quoted strings
                // write it doubled.
                string install = Path.Combine(StandIn.TempDir(), "O'Neil Games", "Launcher");
                LauncherFixture.Write(install, "SybeMex Launcher.exe", "#!/bin/sh\necho 2.0.0 > started.txt\n");
                LauncherFixture.Write(install, "settings.json", "{}");
                // The new executable needs the exec bit so the script can start it after applying
                // the update.
                Run("chmod", "+x", Path.Combine(staged.Payload, "SybeMex Launcher.exe"));
                launcher.Updates.Schedule(staged, install, 0);
                var script = File.ReadAllLines(Path.Combine(staged.Root, "apply-update.ps1"));
                Assert.Contains("$app = '" + install.Replace("'", "''") + "'", script);
                Assert.Contains("$payload = '" + staged.Payload + "'", script);
                Assert.Contains("$entryRelative = 'SybeMex Launcher.exe'", script);
                // Exactly one line sets the backup path, and that path is quoted the same way.
                Assert.Single(script, line => line.StartsWith("$backup = '") && line.Contains("O''Neil Games"));

                // UPDATE_OK in the log marks a successful apply, and started.txt then shows the
                // new version running.
                WaitFor(Path.Combine(staged.Root, "apply-update.log"), "UPDATE_OK");
                Assert.Equal("2.1.0", WaitFor(Path.Combine(install, "started.txt"), "2.1.0").Trim());
                Assert.Equal("helper 2.1.0", File.ReadAllText(Path.Combine(install, "lib", "Helper.dll")));
                // The install folder's settings.json is kept through the update.
                Assert.Equal("{}", File.ReadAllText(Path.Combine(install, "settings.json")));
                // Only the install folder remains in its parent, so no backup folder is left
                // beside it.
                Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(install)));
            }
        }

        [Fact]
        public async Task BackupThatFailsPartwayLeavesTheInstallFolderWholeAndRestartsIt()
        {
            using (var launcher = new Launcher())
            {
                var staged = await launcher.Updates.DownloadAsync(await Check(launcher));
                string install = Path.Combine(StandIn.TempDir(), "Launcher");
                LauncherFixture.Write(install, "SybeMex Launcher.exe", "#!/bin/sh\necho 2.0.0 > started.txt\n");
                LauncherFixture.Write(install, "settings.json", "{}");
                // Here the old executable gets the exec bit, because the rollback restarts it.
                Run("chmod", "+x", Path.Combine(install, "SybeMex Launcher.exe"));
                // A shortcut whose target is gone: the backup cannot copy it.
                Run("ln", "-s", "gone", Path.Combine(install, "shortcut.lnk"));
                launcher.Updates.Schedule(staged, install, 0);

                // Waits for either rollback marker, then requires ROLLBACK_OK and shows the log if
                // it is missing.
                string log = WaitFor(Path.Combine(staged.Root, "apply-update.log"), "ROLLBACK_");
                Assert.True(log.Contains("ROLLBACK_OK"), log);
                Assert.Equal("2.0.0", WaitFor(Path.Combine(install, "started.txt"), "2.0.0").Trim());
                // The folder holds exactly its original entries plus started.txt from the restart,
                // so no staged file was left in it.
                Assert.Equal(new[] { "SybeMex Launcher.exe", "settings.json", "shortcut.lnk", "started.txt" },
                    Directory.GetFileSystemEntries(install).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
                Assert.Equal("{}", File.ReadAllText(Path.Combine(install, "settings.json")));
                Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(install)));
            }
        }

        /// <summary>Runs chmod or ln: Linux starts a launcher only with its exec bit, and ln makes a link.</summary>
        private static void Run(string command, params string[] args)
        {
            // Each argument is wrapped in double quotes, so paths with spaces stay whole.
            using (var process = Process.Start(new ProcessStartInfo(command, string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false }))
                process.WaitForExit();
        }

        /// <summary>The file's text once it holds the given text; the apply script runs on its own.</summary>
        private static string WaitFor(string path, string text)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                // A missing file reads as empty, so polling can start before the script creates
                // it.
                string content = File.Exists(path) ? File.ReadAllText(path) : "";
                if (content.Contains(text)) return content;
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "no " + text + " in " + path + ": " + content);
                Thread.Sleep(50);
            }
        }
    }
}
