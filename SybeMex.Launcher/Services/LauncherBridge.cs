/*
 * Exposes the launcher's operations to the WebView2 page as a COM-visible object whose methods
 * take plain values and return JSON strings. Each call runs inside Sync or Safe, which log any
 * exception and turn it into a failure result, so the page always gets JSON back. A successful
 * Login or restored session keeps the login and password in memory. Every chat call reads them
 * through RequireLogin. Update checks and installs share a one-slot gate and the manifest left by
 * the last check, so installing only works after a check has found an update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using SybeMex.Launcher.Infrastructure;
using SybeMex.Launcher.Models;
using Newtonsoft.Json.Linq;

namespace SybeMex.Launcher.Services
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public sealed class LauncherBridge : IDisposable
    {
        private readonly MainWindow _window;
        private readonly SettingsStore _settings;
        private readonly ApiClient _api;
        private readonly ClientManager _client;
        private readonly UpdateManager _updates;
        /// <summary>
        /// Lets only one update check or install run at a time, so an install cannot read
        /// _pendingUpdate while a check is replacing it.
        /// </summary>
        private readonly SemaphoreSlim _updateGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Manifest from the last check, kept only when it reported an update. It is null
        /// otherwise, which makes InstallLauncherUpdate refuse.
        /// </summary>
        private UpdateManager.Manifest _pendingUpdate;
        /// <summary>
        /// Credentials of the current session, set by Login or RestoreSession and emptied by
        /// ClearCredentials. Empty values make RequireLogin throw.
        /// </summary>
        private string _login = "";
        private string _password = "";

        /// <summary>
        /// The client manager and the update manager share this one ApiClient, which Dispose
        /// releases.
        /// </summary>
        public LauncherBridge(MainWindow window)
        {
            _window = window;
            _settings = new SettingsStore();
            _api = new ApiClient();
            _client = new ClientManager(_settings, _api);
            _updates = new UpdateManager(_api);
        }

        public string GetSettings()
        {
            return Sync(() => Json.Result(true, new { settings = _settings.Settings }));
        }

        public string SaveSettings(string json)
        {
            return Sync(() =>
            {
                // A body that deserializes to null, such as the literal null, is thrown as an
                // error and becomes a failure result through Sync.
                var incoming = Json.Deserialize<LauncherSettings>(json);
                if (incoming == null) throw new InvalidOperationException("Некорректные настройки.");
                var current = _settings.Settings;
                // Only a ClientPath change is blocked while a client job runs, and the other
                // settings still save. The incoming path is trimmed and compared ignoring case, so
                // " c:\game " against a stored "C:\Game" counts as unchanged.
                if (_client.IsRunning && !string.Equals(current.ClientPath, (incoming.ClientPath ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    return Json.Result(false, null, "client_busy", "Нельзя менять папку во время проверки или загрузки.");
                _settings.SaveSettings(incoming);
                // Called only after the save succeeds; if SaveSettings throws, the client manager
                // is not notified.
                _client.SettingsChanged();
                return Json.Result(true, new { settings = _settings.Settings });
            });
        }

        public string SetInterfaceLanguage(string locale)
        {
            return Sync(() =>
            {
                var settings = _settings.Settings;
                // Any locale other than exactly "en", including null or "EN", stores "ru".
                settings.InterfaceLanguage = locale == "en" ? "en" : "ru";
                _settings.SaveSettings(settings);
                return Json.Result(true);
            });
        }

        public string SelectClientFolder(string locale)
        {
            return Sync(() =>
            {
                // The folder dialog must run on the window's dispatcher thread, and the busy check
                // is made there too. The chosen path is only returned; it is stored only when the
                // page later sends it through SaveSettings.
                return _window.Dispatcher.Invoke(() =>
                {
                    if (_client.IsRunning)
                        return Json.Result(false, null, "client_busy", "Нельзя менять папку во время проверки или загрузки.");
                    var title = locale == "en" ? "Select the World of Warcraft 3.3.5a client folder" : "Выберите папку клиента World of Warcraft 3.3.5a";
                    using (var dialog = new FolderBrowserDialog())
                    {
                        dialog.Description = title;
                        dialog.ShowNewFolderButton = true;
                        dialog.SelectedPath = _settings.Settings.ClientPath;
                        // Passing the launcher as owner keeps the dialog modal over it.
                        var owner = new Win32Window(_window);
                        return dialog.ShowDialog(owner) == DialogResult.OK
                            ? Json.Result(true, new { path = dialog.SelectedPath })
                            : Json.Result(false, null, "cancelled");
                    }
                });
            });
        }

        public Task<string> RestoreSession()
        {
            return Safe(async () =>
            {
                string login;
                string password;
                // With no stored session the result is a success with logged false, not an error.
                if (!_settings.TryReadSession(out login, out password))
                    return Json.Result(true, new { logged = false });
                // Credentials are loaded into memory before the Login call, and Login with
                // remember true saves the session again when it succeeds.
                _login = login;
                _password = password;
                var result = await Login(login, password, true).ConfigureAwait(false);
                var parsed = JObject.Parse(result);
                // The method parses Login's JSON and reads a top-level logged flag. A missing flag
                // counts as not signed in.
                if (parsed["logged"] == null || !parsed["logged"].Value<bool>())
                {
                    var error = (parsed["error"] == null ? null : parsed["error"].ToString());
                    var httpStatus = parsed["httpStatus"];
                    // Only an auth-related error code or an HTTP status of 401 erases the
                    // credentials and the stored session. Any other failure, such as a network
                    // error, leaves both in place for a later retry. Either way the page receives
                    // success with logged false.
                    bool authRejected = error == "auth_failed"
                        || error == "invalid_credentials"
                        || error == "unauthorized"
                        || (httpStatus != null && httpStatus.Value<int>() == 401);
                    if (authRejected)
                    {
                        ClearCredentials();
                        _settings.ClearSession();
                    }
                    return Json.Result(true, new { logged = false });
                }
                return result;
            });
        }

        public Task<string> Login(string login, string password, bool remember)
        {
            return Safe(async () =>
            {
                // Only the login is trimmed; the password is sent exactly as given.
                login = (login ?? "").Trim();
                if (login.Length == 0 || string.IsNullOrEmpty(password))
                    return Json.Result(false, new { logged = false }, "invalid_credentials", "Введите логин и пароль.");
                var data = new Dictionary<string, string>
                {
                    { "type", "login_response" },
                    { "user", login },
                    { "pass", password }
                };
                var response = await _api.PostAppAsync(data).ConfigureAwait(false);
                var logged = response["logged"];
                // The server's response text becomes the message when present, otherwise a fixed
                // one is used.
                if (logged == null || !logged.Value<bool>())
                    return Json.Result(false, new { logged = false, username = "" }, "auth_failed", (response["response"] == null ? null : response["response"].ToString()) ?? "Неверный логин или пароль.");
                _login = login;
                _password = password;
                // Credentials are kept only after the server confirms them. Passing remember as
                // false also erases any earlier saved session.
                if (remember) _settings.SaveSession(login, password);
                else _settings.ClearSession();
                // When the server sends no username, the upper-cased login is shown: "player1"
                // becomes "PLAYER1".
                return Json.Result(true, new { logged = true, username = response["username"] == null ? login.ToUpperInvariant() : response["username"].ToString() });
            });
        }

        /// <summary>
        /// Clears both memory and the stored session, so later chat calls fail with the
        /// unauthorized code.
        /// </summary>
        public string Logout()
        {
            return Sync(() =>
            {
                ClearCredentials();
                _settings.ClearSession();
                return Json.Result(true);
            });
        }

        public Task<string> GetNews(string locale)
        {
            return Safe(async () =>
            {
                var response = await _api.PostAppAsync(new Dictionary<string, string>
                {
                    { "type", "news_list" },
                    { "lang", locale == "en" ? "en" : "ru" },
                    { "limit", "12" }
                }).ConfigureAwait(false);
                var obj = response as JObject;
                // A response object with ok false is passed through unchanged. Anything else, such
                // as a list, is wrapped as items under ok true.
                if (obj != null && obj["ok"] != null && !obj["ok"].Value<bool>()) return response.ToString();
                return Wrap("items", response);
            });
        }

        public Task<string> GetRealmStatus()
        {
            return Safe(async () =>
            {
                var response = await _api.PostAppAsync(new Dictionary<string, string> { { "type", "realm_status" } }).ConfigureAwait(false);
                return Json.Result(true, new { status = response });
            });
        }

        /// <summary>
        /// Not wrapped in Sync, so an exception from GetState reaches the caller instead of
        /// becoming a failure result.
        /// </summary>
        public string GetClientState()
        {
            return Json.Stringify(_client.GetState());
        }

        public string StartClientCheck(bool autoLaunch)
        {
            // Start returns false when a job is already running, which is reported as
            // already_running.
            return Sync(() => _client.Start(autoLaunch) ? Json.Result(true) : Json.Result(false, null, "already_running", "Проверка или загрузка уже выполняется."));
        }

        public string PauseClient()
        {
            return Sync(() => { _client.Pause(); return Json.Result(true); });
        }

        public string ResumeClient()
        {
            return Sync(() => { _client.Resume(); return Json.Result(true); });
        }

        public string CancelClient()
        {
            return Sync(() => { _client.Cancel(); return Json.Result(true); });
        }

        public string LaunchGame()
        {
            return Sync(() => { _client.LaunchGame(); return Json.Result(true); });
        }

        public string OpenClientFolder()
        {
            return Sync(() => { _client.OpenFolder(); return Json.Result(true); });
        }

        /// <summary>
        /// Links open only if they pass TryOpenExternal's allow list; a refused or failed open
        /// gives forbidden_url.
        /// </summary>
        public string OpenExternal(string url)
        {
            return Sync(() => TryOpenExternal(url) ? Json.Result(true) : Json.Result(false, null, "forbidden_url", "Этот адрес нельзя открыть из лаунчера."));
        }

        public Task<string> GetChatThreads()
        {
            // RequireLogin and RequirePassword run before the request is sent, so without a
            // session the call throws and Safe reports unauthorized.
            return Safe(async () => (await _api.GetChatAsync("/api/launcher/chat/threads", new Dictionary<string, string>(), RequireLogin(), RequirePassword()).ConfigureAwait(false)).ToString());
        }

        public Task<string> GetChatMessages(int threadId, int sinceId)
        {
            // A since_id below zero is sent as 0. A positive since_id asks for up to 100 newer
            // messages, while a first load of 0 or less asks for 60.
            return Safe(async () => (await _api.GetChatAsync("/api/launcher/chat/messages", new Dictionary<string, string>
            {
                { "thread_id", threadId.ToString() },
                { "since_id", Math.Max(0, sinceId).ToString() },
                { "limit", sinceId > 0 ? "100" : "60" }
            }, RequireLogin(), RequirePassword()).ConfigureAwait(false)).ToString());
        }

        public Task<string> SendChatMessage(int threadId, string body, string attachmentsJson = "[]", string pollJson = "")
        {
            return Safe(async () =>
            {
                body = body ?? "";
                // Only a blank value or the exact text "[]" counts as no attachments.
                bool hasAttachments = !string.IsNullOrWhiteSpace(attachmentsJson) && attachmentsJson != "[]";
                bool hasPoll = !string.IsNullOrWhiteSpace(pollJson);
                // Because && binds tighter than ||, the message is rejected in three cases. These
                // are a thread id that is not positive, no text, attachment or poll at all, or a
                // body over 4000 characters even when attachments are present.
                if (threadId <= 0 || (!hasAttachments && !hasPoll && string.IsNullOrWhiteSpace(body) || body.Length > 4000))
                    return Json.Result(false, null, "invalid_message", "Сообщение пустое или слишком длинное.");
                var fields = new Dictionary<string, string>
                {
                    { "thread_id", threadId.ToString() },
                    { "body", body },
                    { "attachments", attachmentsJson ?? "[]" }
                };
                if (hasPoll) fields["poll"] = pollJson;
                return (await _api.PostChatAsync("/api/launcher/chat/send", fields,
                    RequireLogin(), RequirePassword()).ConfigureAwait(false)).ToString();
            });
        }

        public Task<string> UploadChatAttachments(int threadId, string mode)
        {
            return Safe(async () =>
            {
                if (threadId <= 0) return Json.Result(false, null, "invalid_thread");
                // The file picker runs on the dispatcher thread with the launcher as owner; the
                // upload loop itself continues off that thread.
                var files = _window.Dispatcher.Invoke(() =>
                {
                    using (var picker = new OpenFileDialog())
                    {
                        picker.Multiselect = true;
                        picker.Title = mode == "media" ? "Выберите фото или видео" : "Выберите файлы";
                        picker.Filter = mode == "media"
                            ? "Фото и видео|*.jpg;*.jpeg;*.png;*.gif;*.webp;*.mp4;*.webm;*.mov;*.m4v"
                            : "Поддерживаемые файлы|*.jpg;*.jpeg;*.png;*.gif;*.webp;*.mp4;*.webm;*.mov;*.m4v;*.pdf;*.zip;*.txt;*.doc;*.docx;*.ogg";
                        return picker.ShowDialog(new Win32Window(_window)) == DialogResult.OK ? picker.FileNames : new string[0];
                    }
                });
                if (files.Length == 0) return Json.Result(false, null, "cancelled");
                // More than five files rejects the whole selection before anything is uploaded.
                if (files.Length > 5) return Json.Result(false, null, "too_many", "Можно выбрать не более 5 файлов.");
                var items = new JArray();
                foreach (var path in files.Take(5))
                {
                    // 5 * 1024 * 1024 is 5,242,880 bytes. The size is checked just before each
                    // upload, so if the third file is too large, the first two are already
                    // uploaded and the returned error lists none of them.
                    if (new FileInfo(path).Length > 5 * 1024 * 1024) return Json.Result(false, null, "too_large", "Каждый файл должен быть не больше 5 МБ.");
                    var upload = await _api.UploadChatAttachmentAsync("/api/launcher/chat/upload", threadId,
                        path, RequireLogin(), RequirePassword()).ConfigureAwait(false);
                    // A failed upload's own JSON is returned as is, and the remaining files are
                    // skipped.
                    if (upload["ok"] == null || !upload["ok"].Value<bool>()) return upload.ToString();
                    // Only the url, name and kind of each upload are passed on, in selection
                    // order.
                    items.Add(new JObject
                    {
                        { "url", upload["url"] },
                        { "name", upload["name"] },
                        { "kind", upload["kind"] }
                    });
                }
                return new JObject { { "ok", true }, { "attachments", items } }.ToString();
            });
        }

        public Task<string> GetChatGifs(string query)
        {
            return Safe(async () =>
            {
                // The query is trimmed and up to 9 results are requested.
                var response = await _api.GetChatGifsAsync((query ?? "").Trim(), 9).ConfigureAwait(false) as JObject;
                // An object response gets ok true added; any other shape becomes gif_error.
                if (response != null) { response["ok"] = true; return response.ToString(); }
                return Json.Result(false, null, "gif_error");
            });
        }

        public Task<string> VoteChatPoll(int messageId, int optionIndex)
        {
            return Safe(async () =>
            {
                // Option indexes 0 through 5 are accepted, so votes can only target the first six
                // options.
                if (messageId <= 0 || optionIndex < 0 || optionIndex > 5)
                    return Json.Result(false, null, "invalid_vote");
                return (await _api.PostChatAsync("/api/launcher/chat/poll-vote", new Dictionary<string, string>
                {
                    { "message_id", messageId.ToString() },
                    { "option_index", optionIndex.ToString() }
                }, RequireLogin(), RequirePassword()).ConfigureAwait(false)).ToString();
            });
        }

        public Task<string> GetNotifications()
        {
            return Safe(async () => (await _api.GetChatAsync("/api/launcher/chat/notifications",
                new Dictionary<string, string>(), RequireLogin(), RequirePassword()).ConfigureAwait(false)).ToString());
        }

        public Task<string> ClearNotifications()
        {
            return Safe(async () => (await _api.PostChatAsync("/api/launcher/chat/notifications/clear",
                new Dictionary<string, string>(), RequireLogin(), RequirePassword()).ConfigureAwait(false)).ToString());
        }

        public Task<string> CheckLauncherUpdate()
        {
            return Safe(async () =>
            {
                await _updateGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    var json = await _api.GetUpdateAsync().ConfigureAwait(false);
                    // The manifest is compared with the assembly version. The page is shown
                    // CurrentVersion instead, which may be the informational version text.
                    var current = Assembly.GetExecutingAssembly().GetName().Version;
                    var manifest = _updates.Parse(json, current);
                    // A check that finds nothing clears any earlier pending manifest.
                    _pendingUpdate = manifest.Available ? manifest : null;
                    return Json.Stringify(new { ok = true, available = manifest.Available, currentVersion = CurrentVersion(), remoteVersion = manifest.Version.ToString() });
                }
                finally { _updateGate.Release(); }
            });
        }

        public Task<string> InstallLauncherUpdate()
        {
            return Safe(async () =>
            {
                // Refused while a client job runs; this is checked before waiting on the gate.
                if (_client.IsRunning) return Json.Result(false, null, "client_busy", "Дождитесь завершения или остановите загрузку клиента перед обновлением лаунчера.");
                await _updateGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    var manifest = _pendingUpdate;
                    if (manifest == null || !manifest.Available) return Json.Result(false, null, "update_not_checked", "Сначала проверьте наличие обновления.");
                    var staged = await _updates.DownloadAsync(manifest).ConfigureAwait(false);
                    // The staged download is handed to Schedule together with the launcher's
                    // folder and its own process id. Success is reported once Schedule returns.
                    _updates.Schedule(staged, AppDomain.CurrentDomain.BaseDirectory, Process.GetCurrentProcess().Id);
                    return Json.Result(true);
                }
                finally { _updateGate.Release(); }
            });
        }

        private static string CurrentVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var info = assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault();
            if (info != null && !string.IsNullOrWhiteSpace(info.InformationalVersion)) return info.InformationalVersion;
            return assembly.GetName().Version.ToString();
        }

        public string BeginDragWindow()
        {
            return WindowAction(() =>
            {
                // The high bit of GetAsyncKeyState's result is set while the key is down. The drag
                // starts only if the primary button is still held and the window is not maximized.
                bool primaryPressed = (GetAsyncKeyState(0x01) & 0x8000) != 0;
                if (_window.WindowState == WindowState.Maximized || !primaryPressed)
                    return;
                // Mouse capture is released first, then the message goes to the window's native
                // handle through SendMessage, which waits until the window has handled it.
                ReleaseCapture();
                SendMessage(new WindowInteropHelper(_window).Handle, 0xA1, new IntPtr(2), IntPtr.Zero);
            });
        }

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int key);

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam);

        public string MinimizeWindow()
        {
            return WindowAction(() => { _window.WindowState = WindowState.Minimized; });
        }

        public string MaximizeWindow()
        {
            // Toggles between maximized and normal, so a second call restores the window.
            return WindowAction(() => { _window.WindowState = _window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized; });
        }

        public string CloseWindow()
        {
            return WindowAction(() => _window.Close());
        }

        internal static bool TryOpenExternal(string url)
        {
            Uri uri;
            // Only absolute https addresses pass; http, file or relative links are refused.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps) return false;
            // IdnHost gives the ASCII form of an internationalized host, and lowercasing makes the
            // comparisons exact.
            var host = uri.IdnHost.ToLowerInvariant();
            // The suffix check includes the leading dot, so a subdomain of the first listed domain
            // matches. A host that only ends with the same letters does not. The other three hosts
            // must match exactly.
            bool allow = host == "sybemex.com" || host.EndsWith(".sybemex.com", StringComparison.Ordinal) ||
                host == "t.me" || host == "discord.gg" || host == "vk.com";
            if (!allow) return false;
            // Any exception from starting the shell handler reports false instead of escaping.
            try { Process.Start(new ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true }); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Throws UnauthorizedAccessException when either credential is missing, and Sync and Safe
        /// map it to the unauthorized code.
        /// </summary>
        private string RequireLogin()  { if (string.IsNullOrWhiteSpace(_login) || string.IsNullOrEmpty(_password)) throw new UnauthorizedAccessException("Сессия истекла. Войдите снова."); return _login; }
        /// <summary>
        /// Repeats the login check so the password is never returned without a login.
        /// </summary>
        private string RequirePassword() { RequireLogin(); return _password; }
        private void ClearCredentials() { _login = ""; _password = ""; }
        private static string Wrap(string name, JToken value) { return new JObject { { "ok", true }, { name, value } }.ToString(); }
        /// <summary>
        /// Logs any exception and returns a failure result carrying the innermost exception's
        /// message.
        /// </summary>
        private static string Sync(Func<string> action)
        {
            try { return action(); }
            catch (Exception ex) { Log.Error("Bridge operation failed", ex); return Json.Result(false, null, ex is UnauthorizedAccessException ? "unauthorized" : "operation_failed", ex.GetBaseException().Message); }
        }
        /// <summary>
        /// The asynchronous counterpart of Sync. Because action() is invoked inside the try,
        /// exceptions thrown before or after its first await are both caught.
        /// </summary>
        private static async Task<string> Safe(Func<Task<string>> action)
        {
            try { return await action().ConfigureAwait(false); }
            catch (Exception ex) { Log.Error("Async bridge operation failed", ex); return Json.Result(false, null, ex is UnauthorizedAccessException ? "unauthorized" : "operation_failed", ex.GetBaseException().Message); }
        }
        /// <summary>
        /// Dispatcher.Invoke rethrows on the calling thread anything the action throws, so Sync
        /// still maps window failures to a result.
        /// </summary>
        private string WindowAction(Action action)
        {
            return Sync(() => { _window.Dispatcher.Invoke(action); return Json.Result(true); });
        }

        /// <summary>
        /// Cancels any running client job before disposing the ApiClient that job was given.
        /// </summary>
        public void Dispose()
        {
            _client.Cancel();
            _api.Dispose();
            _updateGate.Dispose();
        }

        /// <summary>
        /// Adapts the WPF window's native handle to the WinForms owner interface the dialogs need;
        /// the handle is read once, when the wrapper is built.
        /// </summary>
        private sealed class Win32Window : System.Windows.Forms.IWin32Window
        {
            private readonly IntPtr _handle;
            public Win32Window(Window window) { _handle = new WindowInteropHelper(window).Handle; }
            public IntPtr Handle { get { return _handle; } }
        }
    }
}
