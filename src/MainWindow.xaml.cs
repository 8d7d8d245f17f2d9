/*
 * Runs the app as a single instance and hosts its whole interface in a WebView2 page inside a
 * native window. The first start holds a named mutex, and any later start brings that window
 * forward and exits. The window serves the page from embedded resources under a virtual host and
 * sends every outside link to the default browser or to an allow-listed Settings page. The page
 * and the window talk by JSON messages that carry a "type" field: the page asks for scans, theme
 * changes, copying, image saving and updates, and the window answers with "app", "scan", "update",
 * "updating" and "error" messages. The light or dark theme comes from a saved choice or from the
 * Windows setting, and it is applied to the window, the WebView2 control and the page.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Lanronex.Hardware;

namespace Lanronex
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Named mutexes without a prefix are shared per session, so two starts by the same user
        /// see the same object.
        /// </summary>
        const string MutexName = "Lanronex.App.Running";

        /// <summary>
        /// The field is static so the owned mutex lives until OnExit, and the name stays taken for
        /// the whole run.
        /// </summary>
        static System.Threading.Mutex? _mutex;

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // One instance at a time: a second start brings the running one forward.
            _mutex = new System.Threading.Mutex(true, MutexName, out bool first);

            if (!first)
            {
                var me = System.Diagnostics.Process.GetCurrentProcess();
                // This skips this process and any copy that has no main window yet, so an instance
                // still starting up is not brought forward, but this start still exits.
                var other = System.Diagnostics.Process.GetProcessesByName(me.ProcessName)
                    .FirstOrDefault(p => p.Id != me.Id && p.MainWindowHandle != nint.Zero);

                if (other != null)
                {
                    ShowWindow(other.MainWindowHandle, 9); // SW_RESTORE, in case it's minimised
                    SetForegroundWindow(other.MainWindowHandle);
                }

                // A second instance quits before any window is created.
                Shutdown();
                return;
            }

            base.OnStartup(e);
            new MainWindow().Show();
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            // This closes this process's handle, and once every handle is closed the name is free
            // for the next start.
            _mutex?.Dispose();
            base.OnExit(e);
        }

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    }

    // Hosts the interface in a web view. The window stays native, while the page
    // owns all of the drawing.
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// This virtual host never reaches the network, because Serve answers every request to it.
        /// </summary>
        const string AppHost = "https://app.lanronex.example/";
        const int DwmUseImmersiveDarkMode = 20;

        /// <summary>
        /// The web defaults give camel-case property names, so the anonymous message members reach
        /// the page as written, for example "percent" or "imageSaved".
        /// </summary>
        static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

        static readonly string ThemeFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanronex", "theme.txt");

        /// <summary>
        /// Only these Settings pages may be opened. OpenExternal lowercases the part after
        /// "ms-settings:" before it looks it up here.
        /// </summary>
        static readonly string[] SettingsPages =
        {
            "display-advanced", "display-advancedgraphics", "powersleep", "gaming-gamemode", "storagesense"
        };

        /// <summary>
        /// CheckForUpdate sets this only to a newer, validated release. InstallUpdate needs it to
        /// be non-null.
        /// </summary>
        Updater.Release? _release;
        /// <summary>
        /// The page can send "ready" more than once, for example after a reload, and this flag
        /// keeps it to one update check per window.
        /// </summary>
        bool _checked;
        /// <summary>
        /// This blocks a second install from starting while one runs. It is reset only on failure,
        /// because success shuts the app down.
        /// </summary>
        bool _installing;

        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Dutch is picked when the UI language's two-letter code is "nl", and English otherwise.
        /// </summary>
        static string T(string nl, string en) =>
            System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "nl" ? nl : en;

        /// <summary>
        /// Field initializers run before the constructor, so the first ApplyTheme already sees the
        /// saved choice. An empty value means follow Windows.
        /// </summary>
        string _theme = LoadTheme();

        public MainWindow()
        {
            InitializeComponent();

            ApplyTheme();
            // At construction there is no window handle yet, so the title-bar step in ApplyTheme
            // is skipped. It is repeated here once the handle exists.
            SourceInitialized += (_, _) => ApplyTheme();
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            // SystemEvents is static and keeps a reference to this handler, so the window
            // unsubscribes when it closes.
            Closed += (_, _) => SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
        }

        static string LoadTheme()
        {
            try
            {
                var saved = File.ReadAllText(ThemeFile).Trim();
                // The match is exact and case-sensitive after trimming: "dark\n" gives "dark", but
                // "Dark" gives "", which means follow Windows.
                return saved == "light" || saved == "dark"
                    ? saved
                    : "";
            }
            catch (Exception)
            {
                // No choice yet — follow the system.
                return "";
            }
        }

        void SaveTheme(string theme)
        {
            // Any other value, such as "system" or "", clears the choice and writes an empty file,
            // so the next start also follows Windows.
            _theme = theme == "light" || theme == "dark"
                ? theme
                : "";

            try
            {
                // Write failures are ignored. The choice still applies for this session through
                // _theme and the ApplyTheme call below.
                Directory.CreateDirectory(Path.GetDirectoryName(ThemeFile)!);
                File.WriteAllText(ThemeFile, _theme);
            }
            catch (Exception) { }

            ApplyTheme();
        }

        bool IsDark()
        {
            // A saved choice overrides the Windows setting.
            if (_theme.Length > 0) return _theme == "dark";

            using var key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize");
            // Dark only when AppsUseLightTheme is an integer 0. A missing key, a missing value or
            // a value that is not an integer counts as light.
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }

        void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            // Theme switches arrive in the General category, and the event is raised off the UI
            // thread, so the update is marshalled with Invoke.
            if (e.Category == UserPreferenceCategory.General)
                Dispatcher.Invoke(ApplyTheme);
        }

        void ApplyTheme()
        {
            var dark = IsDark();
            // This is a System.Drawing colour because WebView2's DefaultBackgroundColor takes one.
            // The same RGB is converted for the WPF background so the window and the view match.
            var page = dark ? System.Drawing.Color.FromArgb(32, 32, 32) : System.Drawing.Color.FromArgb(243, 243, 243);

            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(page.R, page.G, page.B));
            Web.DefaultBackgroundColor = page;

            StatusTitle.Foreground = new System.Windows.Media.SolidColorBrush(
                dark ? System.Windows.Media.Colors.White : System.Windows.Media.Color.FromRgb(26, 26, 26));
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(dark
                ? System.Windows.Media.Color.FromRgb(197, 197, 197)
                : System.Windows.Media.Color.FromRgb(92, 92, 92));

            // CoreWebView2 is null until EnsureCoreWebView2Async finishes, which is why
            // Window_Loaded calls ApplyTheme again. With no saved choice the page gets Auto and
            // follows Windows itself.
            if (Web.CoreWebView2 != null)
                Web.CoreWebView2.Profile.PreferredColorScheme = _theme switch
                {
                    "light" => CoreWebView2PreferredColorScheme.Light,
                    "dark" => CoreWebView2PreferredColorScheme.Dark,
                    _ => CoreWebView2PreferredColorScheme.Auto
                };

            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // The handle is zero before SourceInitialized, and then only the title bar is left
            // unchanged.
            if (handle == nint.Zero) return;

            int value = dark ? 1 : 0;
            // The returned status is ignored, so a Windows version without this attribute keeps
            // its default title bar.
            DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref value, sizeof(int));
        }

        /// <summary>
        /// The null arguments make CreateAsync use the installed runtime with default options. The
        /// profile data goes under the per-user local app data folder.
        /// </summary>
        async void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // The data folder has to be somewhere Lanronex is allowed to write.
            CoreWebView2Environment env;
            try
            {
                env = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "Lanronex", "WebView2"),
                    null);
                await Web.EnsureCoreWebView2Async(env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Without the runtime, the web view is hidden and a native status panel explains
                // what is missing in the user's language.
                Web.Visibility = System.Windows.Visibility.Collapsed;
                Status.Visibility = System.Windows.Visibility.Visible;
                StatusTitle.Text = T("Er ontbreekt een onderdeel van Windows", "A part of Windows is missing");
                StatusText.Text = T("Lanronex heeft de Microsoft Edge WebView2 Runtime nodig. Die zit in Windows 11 en in bijgewerkte versies van Windows 10. Installeer hem via go.microsoft.com/fwlink/p/?LinkId=2124703 en start Lanronex opnieuw.", "Lanronex needs the Microsoft Edge WebView2 Runtime. It comes with Windows 11 and updated versions of Windows 10. Install it from go.microsoft.com/fwlink/p/?LinkId=2124703 and start Lanronex again.");
                return;
            }

            var core = Web.CoreWebView2;
            // Developer tools and the default context menus appear only while a debugger is
            // attached.
            core.Settings.AreDevToolsEnabled = System.Diagnostics.Debugger.IsAttached;
            core.Settings.AreDefaultContextMenusEnabled = System.Diagnostics.Debugger.IsAttached;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            // CoreWebView2 exists at this point, so this call also sets the page's preferred
            // colour scheme.
            ApplyTheme();

            // Serve the embedded UI from a virtual host, so relative paths behave and
            // nothing ever touches the network.
            core.AddWebResourceRequestedFilter(AppHost + "*", CoreWebView2WebResourceContext.All);
            // Each request matched by the filter above is answered from embedded resources, for
            // example a request for /css/site.css.
            core.WebResourceRequested += (_, args) => args.Response = Serve(core.Environment, args.Request.Uri);

            // Popups such as target="_blank" never open a second web view. They go through
            // OpenExternal's checks instead.
            core.NewWindowRequested += (_, args) =>
            {
                args.Handled = true;
                OpenExternal(args.Uri);
            };

            core.NavigationStarting += (_, args) =>
            {
                // Any navigation away from the virtual host is cancelled and handed to
                // OpenExternal. An https page opens in the browser, and a file: link is dropped.
                if (!args.Uri.StartsWith(AppHost, StringComparison.OrdinalIgnoreCase))
                {
                    args.Cancel = true;
                    OpenExternal(args.Uri);
                }
            };

            // WebMessageAsJson is the JSON text of what the page posted, and OnMessage expects an
            // object with a string "type".
            core.WebMessageReceived += async (_, args) => await OnMessage(args.WebMessageAsJson);

            core.Navigate(AppHost + "index.html");
        }

        /// <summary>
        /// The optional fields default to "". A message that is not valid JSON, or whose "type" or
        /// another field present is not a string, throws while being read and is ignored.
        /// </summary>
        async System.Threading.Tasks.Task OnMessage(string json)
        {
            var type = "";
            var link = "";
            var value = "";
            var text = "";

            try
            {
                using var message = System.Text.Json.JsonDocument.Parse(json);
                // For "image", "value" says whether to copy or save and "text" carries the data
                // URL.
                type = message.RootElement.GetProperty("type").GetString() ?? "";
                if (message.RootElement.TryGetProperty("url", out var urlElement)) link = urlElement.GetString() ?? "";
                if (message.RootElement.TryGetProperty("value", out var valueElement)) value = valueElement.GetString() ?? "";
                if (message.RootElement.TryGetProperty("text", out var textElement)) text = textElement.GetString() ?? "";
            }
            catch (Exception) { return; }

            if (type == "open")
            {
                OpenExternal(link);
            }
            else if (type == "theme")
            {
                SaveTheme(value);
            }
            else if (type == "copy")
            {
                // Copies the text the page sends, as plain text only.
                if (text.Length > 0)
                    try { System.Windows.Clipboard.SetText(text); }
                    catch (Exception) { }
            }
            else if (type == "image")
            {
                SaveImage(value, text);
            }
            else if (type == "install")
            {
                await InstallUpdate();
            }
            else if (type == "ready" || type == "rescan")
            {
                // "ready" first sends the version and the saved theme, then starts the update
                // check without awaiting it so the scan is not delayed. "rescan" only scans again.
                if (type == "ready")
                {
                    Post(new { type = "app", version = Updater.CurrentVersion, theme = _theme });
                    _ = CheckForUpdate();
                }

                try
                {
                    // The read runs on a thread-pool thread so the window stays responsive, and
                    // the await returns to the UI thread before posting.
                    var scan = await System.Threading.Tasks.Task.Run(HardwareReader.Read);
                    Post(new { type = "scan", scan });
                }
                catch (Exception ex)
                {
                    // The exception text is put inside the localized message so the page can show
                    // why the read failed.
                    Post(new
                    {
                        type = "error",
                        message = T("Windows gaf geen antwoord (" + ex.Message + "). Probeer het opnieuw.",
                            "Windows didn’t respond (" + ex.Message + "). Please try again.")
                    });
                }
            }
        }

        /// <summary>
        /// The page draws the picture and sends it as a PNG data URL. Anything else, or a data URL
        /// with bad base64, is dropped without a reply.
        /// </summary>
        void SaveImage(string how, string dataUrl)
        {
            // The result is drawn in the page and sent over as a picture; nothing here
            // re-renders it, so what's saved is exactly what's on screen.
            const string header = "data:image/png;base64,";
            if (!dataUrl.StartsWith(header, StringComparison.Ordinal)) return;

            byte[] bytes;
            try { bytes = Convert.FromBase64String(dataUrl[header.Length..]); }
            catch (FormatException) { return; }

            if (how == "copy")
            {
                try
                {
                    var image = new System.Windows.Media.Imaging.BitmapImage();
                    image.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, and Freeze makes the image
                    // read-only before it goes to the clipboard.
                    image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    image.StreamSource = new MemoryStream(bytes);
                    image.EndInit();
                    image.Freeze();
                    System.Windows.Clipboard.SetImage(image);
                }
                catch (Exception) { }

                return;
            }
            // Values other than "copy" and "save" are ignored.
            if (how != "save") return;

            var dialog = new SaveFileDialog
            {
                FileName = "lanronex-uitslag.png",
                Filter = "PNG-afbeelding|*.png",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
            };

            // ShowDialog returns false or null when the user cancels, and then nothing is written
            // or posted.
            if (dialog.ShowDialog(this) != true) return;

            try
            {
                File.WriteAllBytes(dialog.FileName, bytes);
                // Only a successful save is confirmed to the page. Copying an image sends no
                // reply.
                Post(new { type = "imageSaved" });
            }
            catch (Exception ex)
            {
                Post(new
                {
                    type = "error",
                    message = T("De afbeelding is niet opgeslagen (" + ex.Message + ").",
                        "The picture wasn’t saved (" + ex.Message + ").")
                });
            }
        }

        /// <summary>
        /// CheckAsync returns null on any failure or when there is no newer release, and in that
        /// case the page hears nothing.
        /// </summary>
        async System.Threading.Tasks.Task CheckForUpdate()
        {
            if (_checked) return;
            _checked = true;

            _release = await Updater.CheckAsync();

            if (_release != null)
                Post(new { type = "update", version = _release.Version, size = _release.Size });
        }

        async System.Threading.Tasks.Task InstallUpdate()
        {
            // An "install" that arrives before a release is known, or during an install, is
            // ignored.
            if (_release == null || _installing) return;
            _installing = true;

            try
            {
                // Progress<int> is created on the UI thread, so each Post runs there.
                // DownloadAsync reports only when the whole percentage changes.
                var progress = new Progress<int>(pct =>
                    Post(new { type = "updating", percent = pct }));

                var installer = await Updater.DownloadAsync(_release, progress);
                // This makes the page see 100 even when the size was unknown and every report was
                // 0.
                Post(new { type = "updating", percent = 100 });
                Updater.Install(installer);
                // The app exits right after starting the installer and does not wait for it.
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception)
            {
                // Clearing the flag lets the user try again after a failed download or a hash
                // mismatch.
                _installing = false;
                Post(new { type = "updateError" });
            }
        }

        void Post(object message)
        {
            // Before WebView2 is ready this does nothing, so early messages are dropped.
            Web.CoreWebView2?.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(message, Json));
        }

        static CoreWebView2WebResourceResponse Serve(CoreWebView2Environment env, string uri)
        {
            // A request for /css/site.css becomes "css/site.css", and the root path becomes
            // index.html. Query strings are not part of AbsolutePath.
            var path = new System.Uri(uri).AbsolutePath.TrimStart('/');
            if (path.Length == 0) path = "index.html";

            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Resources named with either "/" or "\" separators are found.
            var stream = assembly.GetManifestResourceStream("ui/" + path) ??
                         assembly.GetManifestResourceStream("ui\\" + path.Replace('/', '\\'));

            if (stream == null)
                return env.CreateWebResourceResponse(null, 404, "Not Found", "");

            // An unknown extension is served as application/octet-stream.
            string mime = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".html" => "text/html; charset=utf-8",
                ".css" => "text/css; charset=utf-8",
                ".js" => "text/javascript; charset=utf-8",
                ".json" => "application/json; charset=utf-8",
                ".svg" => "image/svg+xml",
                ".png" => "image/png",
                _ => "application/octet-stream",
            };

            // The resource stream is handed to the response. no-cache makes the view check again
            // rather than reuse a stored copy.
            return env.CreateWebResourceResponse(stream, 200, "OK", "Content-Type: " + mime + "\r\nCache-Control: no-cache");
        }

        /// <summary>
        /// Only two kinds of target are opened, and everything else is silently ignored.
        /// </summary>
        static void OpenExternal(string uri)
        {
            const string SettingsUri = "ms-settings:";
            if (uri.StartsWith(SettingsUri, StringComparison.OrdinalIgnoreCase))
            {
                // "ms-settings:PowerSleep" matches "powersleep" and opens, while
                // "ms-settings:privacy" is not in the list and is ignored.
                if (Array.IndexOf(SettingsPages, uri[SettingsUri.Length..].ToLowerInvariant()) >= 0)
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });
            }
            else if (System.Uri.TryCreate(uri, System.UriKind.Absolute, out var url) &&
                     (url.Scheme == System.Uri.UriSchemeHttps || url.Scheme == System.Uri.UriSchemeHttp) &&
                     !url.Host.EndsWith("lanronex.example", StringComparison.OrdinalIgnoreCase))
            {
                // Only absolute http or https URLs outside the app's own domain reach the shell,
                // which opens them in the default browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.ToString()) { UseShellExecute = true });
            }
        }
    }
}
