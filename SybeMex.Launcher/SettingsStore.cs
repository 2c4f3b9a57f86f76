/*
 * Keeps launcher settings and an optional saved login in one JSON file under the per-user local
 * app data folder, with a single lock guarding all state. The constructor loads the file once.
 * When no client path is stored, it fills one in from an older XML paths file. After that, every
 * change goes through SaveLocked, which rewrites the whole file. Readers get copies of the
 * settings, and the saved password is kept only as a base64 DPAPI blob tied to the current Windows
 * user.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using SybeMex.Launcher.Infrastructure;
using SybeMex.Launcher.Models;

namespace SybeMex.Launcher
{
    internal sealed class SettingsStore
    {
        /// <summary>
        /// Computed once in the static constructor; App creates this folder at startup and
        /// MainWindow puts the WebView2 profile inside it.
        /// </summary>
        public static readonly string DataDirectory;
        private static readonly string SettingsPath;
        private readonly object _sync = new object();
        private StoredSettings _stored;

        static SettingsStore()
        {
            DataDirectory = GetDataDirectory();
            SettingsPath = Path.Combine(DataDirectory, "settings.json");
        }

        public SettingsStore()
        {
            _stored = Load();
            // The migrated path is only held in memory here and reaches disk on the next save of
            // any kind.
            if (string.IsNullOrWhiteSpace(_stored.Settings.ClientPath))
            {
                _stored.Settings.ClientPath = ReadLegacyClientPath();
            }
        }

        public LauncherSettings Settings
        {
            // Returns a copy, so callers may edit it freely; edits take effect only when passed
            // back through SaveSettings.
            get { lock (_sync) return Copy(_stored.Settings); }
        }

        public string Login
        {
            get { lock (_sync) return _stored.Login ?? ""; }
        }

        public bool HasSavedSession
        {
            get
            {
                // Checks only that both values are present, without decrypting, so TryReadSession
                // can still fail afterwards.
                lock (_sync)
                    return !string.IsNullOrWhiteSpace(_stored.Login) && !string.IsNullOrWhiteSpace(_stored.ProtectedPassword);
            }
        }

        private static string GetDataDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SybeMex", "Launcher2");
        }

        public void SaveSettings(LauncherSettings value)
        {
            if (value == null) throw new ArgumentNullException("value");
            lock (_sync)
            {
                // Normalizes the caller's object in place before copying it: any language other
                // than "en" (case-insensitive), including null, becomes "ru"; for example "EN" is
                // stored as "en" and "de" as "ru".
                value.ClientPath = (value.ClientPath ?? "").Trim();
                value.GameLanguage = string.Equals(value.GameLanguage, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "ru";
                value.InterfaceLanguage = string.Equals(value.InterfaceLanguage, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "ru";
                value.LaunchArguments = (value.LaunchArguments ?? "").Trim();
                _stored.Settings = Copy(value);
                SaveLocked();
            }
        }

        public void SaveSession(string login, string password)
        {
            // A blank login or empty password is ignored silently, and any earlier saved session
            // stays as it was.
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(password)) return;
            // Encrypted outside the lock; with CurrentUser scope, only the same Windows account
            // can decrypt the blob.
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            lock (_sync)
            {
                _stored.Login = login.Trim();
                _stored.ProtectedPassword = Convert.ToBase64String(protectedBytes);
                SaveLocked();
            }
        }

        public bool TryReadSession(out string login, out string password)
        {
            login = "";
            password = "";
            try
            {
                lock (_sync)
                {
                    if (string.IsNullOrWhiteSpace(_stored.Login) || string.IsNullOrWhiteSpace(_stored.ProtectedPassword))
                        return false;
                    byte[] cipher = Convert.FromBase64String(_stored.ProtectedPassword);
                    byte[] plain = ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
                    login = _stored.Login;
                    password = Encoding.UTF8.GetString(plain);
                    // Wipes the decrypted byte buffer; the returned string still holds the
                    // password.
                    Array.Clear(plain, 0, plain.Length);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure here, such as bad base64 or a blob from another account, clears the
                // stored session, so later starts stop trying to restore it.
                Log.Error("Cannot restore saved session", ex);
                ClearSession();
                return false;
            }
        }

        public void ClearSession()
        {
            lock (_sync)
            {
                _stored.Login = "";
                _stored.ProtectedPassword = "";
                SaveLocked();
            }
        }

        private static StoredSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    // A missing, unreadable or malformed file, or a JSON null, all fall back to
                    // default settings; read errors are logged, not thrown.
                    return Json.Deserialize<StoredSettings>(File.ReadAllText(SettingsPath, Encoding.UTF8)) ?? new StoredSettings();
                }
            }
            catch (Exception ex) { Log.Error("Cannot read settings", ex); }
            return new StoredSettings();
        }

        private void SaveLocked()
        {
            // Errors are logged and rethrown, so callers of SaveSettings, SaveSession and
            // ClearSession see write failures.
            try
            {
                Directory.CreateDirectory(DataDirectory);
                // The file is written to a sibling .new file first and then swapped in with
                // File.Replace, so a failed write leaves the old settings file intact.
                // File.Replace needs an existing destination, which is why a first save moves the
                // temp file instead. The .bak copy made by Replace is deleted straight away, and
                // any failure to delete it is ignored.
                string tempPath = SettingsPath + ".new";
                File.WriteAllText(tempPath, Json.Stringify(_stored), new UTF8Encoding(false));
                if (File.Exists(SettingsPath))
                {
                    string backup = SettingsPath + ".bak";
                    File.Replace(tempPath, SettingsPath, backup, true);
                    try { File.Delete(backup); } catch { }
                }
                else File.Move(tempPath, SettingsPath);
            }
            catch (Exception ex) { Log.Error("Cannot save settings", ex); throw; }
        }

        private static LauncherSettings Copy(LauncherSettings source)
        {
            // Null strings become defaults: an empty path and empty arguments, and "ru" for both
            // languages.
            return new LauncherSettings
            {
                ClientPath = source.ClientPath ?? "",
                GameLanguage = source.GameLanguage ?? "ru",
                InterfaceLanguage = source.InterfaceLanguage ?? "ru",
                AutoUpdate = source.AutoUpdate,
                LaunchArguments = source.LaunchArguments ?? "",
                MinimizeAfterLaunch = source.MinimizeAfterLaunch
            };
        }

        private static string ReadLegacyClientPath()
        {
            try
            {
                // Reads User/Paths.xml next to the executable and returns the trimmed text of the
                // first ClientPaths/Expansion element whose id attribute is "3". A missing file or
                // any error gives an empty string, and errors are logged.
                string legacyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "User", "Paths.xml");
                if (!File.Exists(legacyPath)) return "";
                var xml = new XmlDocument();
                xml.Load(legacyPath);
                foreach (XmlNode node in xml.SelectNodes("ClientPaths/Expansion"))
                {
                    var id = node.Attributes == null ? null : node.Attributes["id"];
                    if (id != null && id.Value == "3") return (node.InnerText ?? "").Trim();
                }
            }
            catch (Exception ex) { Log.Error("Cannot migrate legacy client path", ex); }
            return "";
        }
    }
}
