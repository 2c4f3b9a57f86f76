/*
 * Hosts the launcher's HTML interface in WebView2 and keeps all browsing inside it. On load it
 * creates a browser profile under the launcher data folder, turns off browser menus, keys and dev
 * tools, and exposes a LauncherBridge object to page script. It also maps the virtual host
 * app.local onto the local ui folder. Navigations to any other host, and every new-window request,
 * are cancelled and passed to LauncherBridge.TryOpenExternal. A text block shows loading progress
 * or errors until a navigation succeeds, and the bridge and browser are disposed when the window
 * closes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using SybeMex.Launcher.Infrastructure;
using SybeMex.Launcher.Services;

namespace SybeMex.Launcher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Attribute and value passed to DwmSetWindowAttribute to ask for rounded window corners.
        /// </summary>
        private const int DwmWindowCornerPreference = 33;
        private const int DwmWindowCornerRound = 2;
        private LauncherBridge _bridge;
        private bool _isEnglish;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        public MainWindow()
        {
            InitializeComponent();
            SourceInitialized += OnSourceInitialized;
            // Settings are read once here only to choose the loading-text language; only exactly
            // "en" gives English, anything else gives Russian.
            _isEnglish = new SettingsStore().Settings.InterfaceLanguage == "en";
            LoadingText.Text = _isEnglish ? "Loading SybeMex Launcher…" : "Загрузка SybeMex Launcher…";
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            try
            {
                // Runs once the native window handle exists, which the DWM call needs. A missing
                // dwmapi or entry point is ignored, and the returned HRESULT is not checked.
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                int round = DwmWindowCornerRound;
                DwmSetWindowAttribute(hwnd, DwmWindowCornerPreference, ref round, 4);
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// Because this is an async void event handler, every exception has to be caught inside it;
        /// the catch below logs the error and shows it in the window.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LoadingText.Visibility = Visibility.Visible;
                string userData = Path.Combine(SettingsStore.DataDirectory, "WebView2");
                Directory.CreateDirectory(userData);
                // Giving a user data folder keeps the browser profile (cookies, cache, storage)
                // under the launcher data directory.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, userData);
                await WebView.EnsureCoreWebView2Async(environment);
                CoreWebView2 core = WebView.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;

                _bridge = new LauncherBridge(this);
                // Registered before the first navigation, so the page can reach the bridge as
                // impressiveLauncher from its first load.
                core.AddHostObjectToScript("impressiveLauncher", _bridge);

                string uiDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "ui");
                string indexPath = Path.Combine(uiDirectory, "index.html");
                // Checked up front so that a missing ui folder gives a clear error instead of a
                // failed navigation.
                if (!File.Exists(indexPath))
                {
                    throw new FileNotFoundException("Не найден интерфейс лаунчера. Переустановите приложение.", indexPath);
                }
                // Pages load from the virtual host app.local, which is the only origin IsInternal
                // accepts as part of the app.
                core.SetVirtualHostNameToFolderMapping("app.local", uiDirectory, CoreWebView2HostResourceAccessKind.Allow);
                core.NavigationStarting += OnNavigationStarting;
                core.NewWindowRequested += OnNewWindowRequested;
                core.NavigationCompleted += OnNavigationCompleted;
                WebView.Source = new Uri("https://app.local/index.html");
            }
            catch (Exception ex)
            {
                Log.Error("WebView2 initialization failed", ex);
                // Any setup failure, not only a missing runtime, shows the runtime install hint;
                // the actual base message appears in the dialog.
                LoadingText.Text = _isEnglish
                    ? "Unable to start WebView2. Install Microsoft Edge WebView2 Runtime and restart the launcher."
                    : "Не удалось запустить WebView2. Установите Microsoft Edge WebView2 Runtime и перезапустите лаунчер.";
                LoadingText.TextWrapping = TextWrapping.Wrap;
                LoadingText.MaxWidth = 620;
                MessageBox.Show(ex.GetBaseException().Message, "SybeMex Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static bool IsInternal(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && string.Equals(uri.IdnHost, "app.local", StringComparison.OrdinalIgnoreCase);
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Cancels every navigation to another host, including redirects and link clicks, and
            // hands the URL to the system browser through the bridge.
            if (IsInternal(e.Uri)) return;
            e.Cancel = true;
            LauncherBridge.TryOpenExternal(e.Uri);
        }

        private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled without giving a new window suppresses the popup, so
            // even app.local links that request a new window open externally.
            e.Handled = true;
            LauncherBridge.TryOpenExternal(e.Uri);
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                LoadingText.Visibility = Visibility.Collapsed;
            }
            else
            {
                // On failure the overlay is shown again with the WebView2 error status name, for
                // example after a reload that fails.
                LoadingText.Text = (_isEnglish ? "Interface loading error: " : "Ошибка загрузки интерфейса: ") + e.WebErrorStatus.ToString();
                LoadingText.Visibility = Visibility.Visible;
            }
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // The bridge is disposed first, then the control; errors while disposing the control
            // are ignored.
            if (_bridge != null) _bridge.Dispose();
            try { WebView.Dispose(); } catch { }
        }
    }
}
