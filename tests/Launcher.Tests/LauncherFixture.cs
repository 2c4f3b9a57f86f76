using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SybeMex.Launcher;
using SybeMex.Launcher.Models;
using SybeMex.Launcher.Services;
using TestSupport;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>
    /// One stand-in for every test here, serving a small client (one 2 MiB file, paced so that pause
    /// and cancel can be seen) and the launcher update 2.1.0. The launcher's hosts point at it and
    /// its data folder is a temporary one.
    /// </summary>
    public sealed class LauncherFixture : IDisposable
    {
        public readonly string ClientSource = StandIn.TempDir();
        public readonly string UpdateSource = StandIn.TempDir();
        public readonly StandIn Portal;

        public LauncherFixture()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", StandIn.TempDir());
            Write(ClientSource, "SybeMex.exe", "#!/bin/sh\necho \"$PWD $*\" > launched.txt\n");
            Write(ClientSource, "Data/common.MPQ", "common data");
            Write(ClientSource, "Data/ruRU/locale-ruRU.MPQ", "ruRU data");
            var big = new byte[2 * 1024 * 1024];
            new Random(7).NextBytes(big);
            File.WriteAllBytes(Path.Combine(ClientSource, "Data", "ruRU", "patch-ruRU.MPQ"), big);
            Write(UpdateSource, "SybeMex Launcher.exe", "#!/bin/sh\necho 2.1.0 > started.txt\n");
            Write(UpdateSource, "lib/Helper.dll", "helper 2.1.0");
            Portal = new StandIn(ClientSource, UpdateSource, "2.1.0", paceMs: 10);
            Environment.SetEnvironmentVariable("LAUNCHER_SITE_BASE", Portal.Base);
            Environment.SetEnvironmentVariable("LAUNCHER_DOWNLOAD_BASE", Portal.Base);
        }

        public static void Write(string root, string relative, string text)
        {
            string path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public void Dispose() { Portal.Dispose(); }
    }

    [CollectionDefinition("launcher")]
    public sealed class LauncherCollection : ICollectionFixture<LauncherFixture> { }

    /// <summary>The services joined as LauncherBridge joins them, over a new client folder.</summary>
    public sealed class Launcher : IDisposable
    {
        internal readonly SettingsStore Settings = new SettingsStore();
        internal readonly ApiClient Api = new ApiClient();
        internal readonly ClientManager Client;
        internal readonly UpdateManager Updates;
        public readonly string ClientPath = StandIn.TempDir();

        public Launcher(string language = "ru")
        {
            Settings.SaveSettings(new LauncherSettings { ClientPath = ClientPath, GameLanguage = language });
            Client = new ClientManager(Settings, Api);
            Updates = new UpdateManager(Api);
        }

        internal ClientState Check()
        {
            Assert.True(Client.Start(false));
            return Finished();
        }

        /// <summary>The state read once the run has ended, not the one read before IsRunning turned false.</summary>
        internal ClientState Finished()
        {
            WaitUntil(s => !Client.IsRunning);
            return Client.GetState();
        }

        internal ClientState WaitUntil(Func<ClientState, bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                var state = Client.GetState();
                if (done(state)) return state;
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "still " + state.Phase + ": " + state.Message);
                Thread.Sleep(5);
            }
        }

        /// <summary>The counts of the last "Client verification" line of the launcher's log.</summary>
        public static string LastVerification()
        {
            string line = File.ReadAllLines(Path.Combine(SettingsStore.DataDirectory, "launcher.log"))
                .Last(l => l.Contains("Client verification:"));
            return string.Join(",", line.Split(':').Last().Split(',').Take(4)).Trim();
        }

        public void Dispose()
        {
            Client.Cancel();
            WaitUntil(s => !Client.IsRunning);
            Api.Dispose();
        }
    }
}
