/*
 * Checks how SettingsStore persists settings and the saved session in settings.json. Every result
 * is read back with a fresh store, so only what reached disk counts.
 */
using System.IO;
using SybeMex.Launcher;
using SybeMex.Launcher.Models;
using Xunit;

namespace Launcher.Tests
{
    [Collection("launcher")]
    public class SettingsTests
    {
        [Fact]
        public void SaveNormalisesAndReloads()
        {
            // On save, values are trimmed and the game language is lower-cased. The interface
            // language de is replaced by ru.
            new SettingsStore().SaveSettings(new LauncherSettings
            {
                ClientPath = "  /games/wotlk  ", GameLanguage = "EN", InterfaceLanguage = "de",
                AutoUpdate = false, MinimizeAfterLaunch = true, LaunchArguments = " -console "
            });
            var loaded = new SettingsStore().Settings;
            Assert.Equal("/games/wotlk", loaded.ClientPath);
            Assert.Equal("en", loaded.GameLanguage);
            Assert.Equal("ru", loaded.InterfaceLanguage);
            Assert.False(loaded.AutoUpdate);
            Assert.True(loaded.MinimizeAfterLaunch);
            Assert.Equal("-console", loaded.LaunchArguments);
        }

        [Fact]
        public void EmptyClientPathIsTakenFromLegacyPathsXml()
        {
            new SettingsStore().SaveSettings(new LauncherSettings());
            // An empty ClientPath falls back to User/Paths.xml beside the test binaries, taking
            // the id 3 entry trimmed. Without the file the path stays empty.
            string legacy = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "User", "Paths.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(legacy));
            File.WriteAllText(legacy, "<ClientPaths><Expansion id=\"2\">/games/tbc</Expansion><Expansion id=\"3\"> /games/wotlk </Expansion></ClientPaths>");
            try { Assert.Equal("/games/wotlk", new SettingsStore().Settings.ClientPath); }
            finally { File.Delete(legacy); }
            Assert.Equal("", new SettingsStore().Settings.ClientPath);
        }

        [Fact]
        public void SessionIsRememberedReadBackAndCleared()
        {
            // The login is trimmed, and the password never appears as plain text in settings.json.
            new SettingsStore().SaveSession(" alice ", "alice-pass");
            var store = new SettingsStore();
            Assert.True(store.TryReadSession(out var login, out var password));
            Assert.Equal("alice", login);
            Assert.Equal("alice-pass", password);
            Assert.DoesNotContain("alice-pass", File.ReadAllText(Path.Combine(SettingsStore.DataDirectory, "settings.json")));

            // ClearSession writes through to disk, so a new store finds no session.
            store.ClearSession();
            Assert.False(new SettingsStore().HasSavedSession);
        }

        [Fact]
        public void DamagedSessionBlobClearsItself()
        {
            // A protectedPassword that is not base64 cannot be read. TryReadSession then fails and
            // removes the session from disk, while the other settings survive.
            File.WriteAllText(Path.Combine(SettingsStore.DataDirectory, "settings.json"),
                "{\"settings\":{\"clientPath\":\"/games/wotlk\"},\"login\":\"alice\",\"protectedPassword\":\"not base64!\"}");
            var store = new SettingsStore();
            Assert.True(store.HasSavedSession);
            Assert.False(store.TryReadSession(out _, out _));
            var reloaded = new SettingsStore();
            Assert.False(reloaded.HasSavedSession);
            Assert.Equal("/games/wotlk", reloaded.Settings.ClientPath);
        }
    }
}
