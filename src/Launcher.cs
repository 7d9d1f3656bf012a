/*
 * Runs the Windows settings window that prepares a Python runtime, starts the host script as a
 * child process, watches its output and links this computer to a shared device service. The
 * constructor wires every control, extracts the app files into a fresh temporary folder and
 * restores settings from small text files in a per-user settings folder. UpdateButtons recomputes
 * all enabled states and the status line from the shared fields host, hostReady, lan,
 * connectingServer and the installer worker, so any change to those fields must be followed by a
 * call to it. Starting runs RequestStart, then Prepare and InstallDependencies on a background
 * worker if needed, then StartHost; OnHostLine moves each output line to the UI thread to read
 * pairing codes and the readiness marker. Modal dialogs edit quick-launch apps, wake devices and
 * the update source, and a timer stages updates that are queued for install when the window
 * closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Main window: a left rail of five page buttons selects one of five scrolling pages, each a stack
/// of cards, and the same control instances are shared between the pages, the status logic and the
/// display-language code.
/// </summary>
internal sealed class Launcher : Form {
    /// <summary>
    /// Put treats Across specially when the parent is a HostCard: the child is anchored Top|Left
    /// and the card stretches it itself, keeping the left and right margins fixed.
    /// </summary>
    const AnchorStyles Across = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
    const AnchorStyles RightTop = AnchorStyles.Top | AnchorStyles.Right;

    /// <summary>
    /// A folder under the temp path that is unique to each launch; Program.Extract fills it, every
    /// Python command runs with it as the working directory, and OnFormClosing deletes the
    /// extracted files and then the folder.
    /// </summary>
    private readonly string appFolder;
    private readonly TextBox output = new TextBox();
    private readonly Button prepare = new HostCommand();
    private readonly Button start = new HostCommand();
    private readonly Button stop = new HostCommand();
    private readonly Button open = new HostCommand();
    private readonly Button visitServer = new HostCommand();
    private readonly Button forgetServer = new HostCommand();
    private readonly Button relaySettings = new HostCommand();
    /// <summary>
    /// True while OpenServer is checking a URL; it blocks a second check, disables the address box
    /// and takes priority in the status line.
    /// </summary>
    private bool connectingServer;
    private readonly Button googleLogin = new HostCommand();
    private readonly Button copyCode = new HostCommand();
    private readonly Button lanSettings = new HostCommand();
    private readonly Button copyLan = new HostCommand();
    private readonly TextBox lanAddress = new TextBox();
    /// <summary>
    /// Null means local mode; a value means LAN mode, in which Google mode, relay settings, quick
    /// launch and the Google sign-in button are all turned off.
    /// </summary>
    private LocalNetworkOptions lan;
    /// <summary>
    /// Holds the Google checkbox state from the moment LAN mode was switched on, so ApplyLan can
    /// restore it when LAN mode is switched off again.
    /// </summary>
    private bool googleBeforeLan;
    private readonly Label status = new Label();
    private readonly TextBox pairing = new TextBox();
    /// <summary>
    /// Set at start only in local mode and cleared the first time the readiness line arrives, so
    /// the viewer or sign-in page opens once per host start.
    /// </summary>
    private bool openingOnReady;
    private readonly CheckBox google = new CheckBox();
    private readonly TextBox config = new TextBox();
    private readonly TextBox serverAddress = new TextBox();
    private readonly Button offerFile = new HostCommand();
    private readonly Button clearFile = new HostCommand();
    private readonly CheckBox allowUpload = new CheckBox();
    private readonly Label chosenFile = new Label();
    /// <summary>
    /// Full path of the file offered to remote devices, passed to the host as --download; null
    /// means no file is offered.
    /// </summary>
    private string downloadPath;
    private readonly Button wakeConfigButton = new HostCommand();
    private readonly Button quickConfigButton = new HostCommand();
    private string wakeConfigPath;
    private readonly Button browse = new HostCommand();
    private readonly BackgroundWorker installer = new BackgroundWorker();
    /// <summary>
    /// The running host process, or null. Exit and output callbacks compare their captured process
    /// with this field and ignore events from a process that has already been replaced or stopped.
    /// </summary>
    private Process host;
    /// <summary>
    /// Becomes true only when OnHostLine sees the "Running on" marker for the expected address;
    /// open, copy and login buttons depend on it.
    /// </summary>
    private bool hostReady;
    private bool hostUsesGoogle;
    private bool hostUsesDesktopClient;
    private int hostPort = 8443;
    /// <summary>
    /// Chosen by RequestStart: when true, readiness opens the Google sign-in page instead of the
    /// plain viewer.
    /// </summary>
    private bool loginOnReady;
    /// <summary>
    /// Set when a start request had to install components first; the worker's completion handler
    /// starts the host only if this is set and the install raised no error.
    /// </summary>
    private bool startAfterInstall;
    /// <summary>
    /// Error text shown in the status line whenever the host is neither running, installing nor
    /// connecting; cleared by each new attempt.
    /// </summary>
    private string lastFailure;
    private HostOpeningCover openingCover;
    /// <summary>
    /// Titles for pages 0 to 3, built on demand so they follow the current language; page 4 takes
    /// its "Settings" title inline, which is why the page arrays below hold five slots.
    /// </summary>
    private readonly Func<string>[] pageTitles = {
        () => HostLanguage.T("主機總覽", "Host overview"),
        () => HostLanguage.T("帳號與網路", "Account & network"),
        () => HostLanguage.T("檔案與工具", "Files & tools"),
        () => HostLanguage.T("活動記錄", "Activity")
    };
    private readonly Panel[] settingsPages = new Panel[5];
    private readonly HostNav[] pageButtons = new HostNav[5];
    private readonly ComboBox languageChoice = new ComboBox();
    private readonly TextBox languageSearch = new TextBox();
    private readonly List<HostLanguage.Choice> languageOptions = new List<HostLanguage.Choice>();
    private readonly ToolTip captionHint = new ToolTip();
    /// <summary>
    /// Maps each captioned control to its English caption captured at startup; ApplyDisplaySettings
    /// translates from these stored keys, so captions can switch language repeatedly without
    /// compounding.
    /// </summary>
    private readonly Dictionary<Control,string> captionKeys = new Dictionary<Control,string>();
    private readonly Dictionary<Control,string> accessibleKeys = new Dictionary<Control,string>();
    private readonly CheckBox motionChoice = new CheckBox();
    private readonly CheckBox textChoice = new CheckBox();
    private bool reduceDesktopMotion;
    private bool largeDesktopText;
    /// <summary>
    /// True while ApplyDisplaySettings sets the checkboxes and language list, so their change
    /// handlers do not write the same values back to disk.
    /// </summary>
    private bool changingDisplay;
    /// <summary>
    /// Set by FollowHeadingDpi; rescales every recorded font for the current DPI ratio and the
    /// large-text choice.
    /// </summary>
    private Action refreshFonts;
    private readonly Panel pageArea = new Panel();
    private readonly Label pageTitle = new Label();
    private readonly Label pageDescription = new Label();
    private readonly Label pairingHint = new Label();
    private readonly Label modeDescription = new Label();
    private readonly Button revealCode = new HostCommand();
    private readonly TextBox fixedDeviceId = new TextBox();
    private readonly Button copyFixedDeviceId = new HostCommand();
    /// <summary>
    /// The verified nine-digit device ID once loaded; while null the copy button acts as a load or
    /// retry action.
    /// </summary>
    private string fixedNumber;
    private bool loadingFixedNumber;
    private bool failedFixedNumber;
    private readonly HostDot hostDot = new HostDot();
    private HostCard lanCard;
    private int currentPage;
    private readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer();
    private readonly Label updateMessage = new Label();
    private readonly Button checkUpdate = new HostCommand();
    private readonly Button changeFeed = new HostCommand();
    private bool checkingForUpdate;
    /// <summary>
    /// Version of a downloaded update waiting to be installed, or null; OnFormClosed queues the
    /// install only when this is set.
    /// </summary>
    private Version stagedUpdate;
    /// <summary>
    /// Win32 SendMessage with a Unicode string parameter, used only by UpdateSearchHint.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr parameter, String text);
    /// <summary>
    /// Python inside the virtual environment that InstallDependencies creates with venv.
    /// </summary>
    private string ManagedPython { get { return Path.Combine(environmentFolder, "Scripts", "python.exe"); } }
    /// <summary>
    /// Per-user folder that holds the extracted bundled runtime, named after
    /// Program.RuntimeResource.
    /// </summary>
    private string RuntimeCache { get { return Path.Combine(settingsFolder, Program.RuntimeResource ?? "external-runtime"); } }
    /// <summary>
    /// With no runtime resource, a runtime\python.exe beside the launcher is used when it exists,
    /// otherwise the managed venv; with a runtime resource, Python comes from the extracted cache
    /// folder.
    /// </summary>
    private string Python { get { return Program.RuntimeResource == null ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "python.exe") is String bundled && File.Exists(bundled) ? bundled : ManagedPython : Path.Combine(RuntimeCache, "runtime", "python.exe"); } }
    /// <summary>
    /// Marker written only after pip finishes; its presence is what makes the managed venv count as
    /// ready.
    /// </summary>
    private string ReadyFile { get { return Path.Combine(environmentFolder, "packages-ready"); } }
    /// <summary>
    /// A bundled or cached interpreter is ready once it exists, but the venv also needs the marker,
    /// so a venv whose package install was interrupted is not treated as ready.
    /// </summary>
    private bool RuntimeReady { get { return File.Exists(Python) && (Python != ManagedPython || File.Exists(ReadyFile)); } }
    /// <summary>
    /// All persisted settings, the venv, the owner store and the lists edited here live under this
    /// per-user folder.
    /// </summary>
    private static readonly string settingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteDeskPreview");
    private static readonly string environmentFolder = Path.Combine(settingsFolder, "runtime-v1");
    private static readonly string quickConfigPath = Path.Combine(settingsFolder, "quick-apps.json");
    private string GoogleOrigin { get { return hostUsesDesktopClient ? "http://127.0.0.1:" + hostPort : "http://localhost:8443"; } }
    public Launcher() {
        // English is forced while controls are built so every caption starts in English;
        // RememberCaptionKeys records those captions and the saved language is applied afterwards.
        HostLanguage.Locale = "en";
        reduceDesktopMotion = ReadSetting("desktop-reduce-motion.txt") == "true";
        largeDesktopText = ReadSetting("desktop-large-text.txt") == "true";
        // A new GUID in the folder name gives each launch its own extraction folder.
        appFolder = Path.Combine(Path.GetTempPath(), "RemoteDeskPreview-" + Guid.NewGuid().ToString("N"));
        // The icon extracted from the executable is disposed along with the form.
        Text = HostLanguage.T("VelvaLin Connect · 主機與連線設定", "VelvaLin Connect · Host & connection settings"); { var appIcon = Icon.ExtractAssociatedIcon(typeof(Launcher).Assembly.Location); if (appIcon != null) { Icon = appIcon; Disposed += delegate { appIcon.Dispose(); }; } }
        // Layout stays suspended until BuildSettingsView has finished; DPI auto-scaling treats the
        // sizes given here as 96-DPI values.
        SuspendLayout(); AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96f, 96f); Font = new Font("Microsoft JhengHei UI", 10f);
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(960, 640); MinimumSize = new Size(780, 530);
        Configure(prepare, HostLanguage.T("安裝元件", "Install components"), delegate { Prepare(); });
        Configure(start, HostLanguage.T("啟動主機", "Start host"), delegate { RequestStart(false); });
        Configure(stop, HostLanguage.T("停止主機", "Stop host"), delegate { StopHost(); });
        Configure(open, HostLanguage.T("開啟操作介面", "Open dashboard"), delegate { OpenViewer(); });
        // LocalNetworkOptions.Edit reports whether the user confirmed; the confirmed value may be
        // null, which ApplyLan treats as turning LAN mode off. Listing adapters can throw, and
        // that failure is only logged.
        Configure(lanSettings, HostLanguage.T("區網連線", "LAN connection"), delegate {
            try { LocalNetworkOptions updated; if (LocalNetworkOptions.Edit(this, lan, out updated)) ApplyLan(updated); }
            catch (NetworkInformationException) { Append(HostLanguage.T("無法列出網路介面，請確認網路已連線。", "Unable to list network interfaces. Check the network connection.")); }
        });
        google.Text = HostLanguage.T("Google 同帳號模式", "Google account mode"); google.AutoSize = true; google.Anchor = AnchorStyles.Left; google.CheckedChanged += delegate { UpdateButtons(); };
        config.ReadOnly = true; config.AccessibleName = HostLanguage.T("Google OAuth 設定檔", "Google OAuth configuration");
        Configure(browse, HostLanguage.T("選擇 Google 設定檔", "Choose Google config"), delegate { BrowseConfig(); });
        Configure(googleLogin, HostLanguage.T("使用 Google 帳號登入", "Sign in with Google"), delegate { RequestStart(true); });
        serverAddress.AccessibleName = HostLanguage.T("共用服務 HTTPS 網址", "Shared service HTTPS URL");
        Configure(visitServer, HostLanguage.T("開啟裝置清單", "Open device list"), delegate { OpenServer(true); });
        // Writing an empty file makes ReadSetting return an empty string on later launches, so the
        // saved address is not restored.
        Configure(forgetServer, HostLanguage.T("清除網址", "Clear URL"), delegate { serverAddress.Clear(); SaveSetting("dashboard-address.txt", ""); UpdateButtons(); });
        // Failures that RelaySettingsError recognises become a status message; any other exception
        // type is rethrown.
        Configure(relaySettings, HostLanguage.T("連線中繼（進階）", "Connection relay"), delegate {
            try { RelaySettings.Edit(this, settingsFolder); }
            catch (Exception error) { if (!RelaySettingsError(error)) throw; lastFailure = HostLanguage.T("無法讀取或儲存連線中繼設定。請檢查目前的 Windows 使用者與設定資料夾。", "Unable to read or save the relay settings. Check the Windows account and settings folder."); UpdateButtons(); }
        });
        serverAddress.TextChanged += delegate { UpdateButtons(); };
        // Enter opens the typed address only when the open button is enabled, and the key press is
        // swallowed so it does not reach the text box.
        serverAddress.KeyDown += delegate(object sender, KeyEventArgs key) { if (key.KeyCode == Keys.Return && visitServer.Enabled) { key.SuppressKeyPress = true; OpenServer(true); } };
        Configure(offerFile, HostLanguage.T("選擇提供下載的檔案", "Share a file"), delegate {
            // Cancelling the file dialog keeps any file chosen earlier.
            using (var dialog = new OpenFileDialog { Title = HostLanguage.T("選擇提供給遠端裝置下載的檔案", "Choose a file for remote devices to download"), CheckFileExists = true }) if (dialog.ShowDialog(this) == DialogResult.OK) downloadPath = dialog.FileName;
            UpdateButtons();
        });
        Configure(clearFile, HostLanguage.T("取消提供", "Stop sharing"), delegate { downloadPath = null; UpdateButtons(); });
        chosenFile.AutoEllipsis = true;
        allowUpload.Text = HostLanguage.T("允許遠端裝置傳送檔案", "Allow remote devices to send files"); allowUpload.AutoSize = true;
        Configure(wakeConfigButton, HostLanguage.T("遠端開機裝置", "Wake-on-LAN devices"), delegate { EditWakeDevices(); });
        Configure(quickConfigButton, HostLanguage.T("快速啟動", "Quick launch"), delegate { EditQuickApps(); });
        pairing.ReadOnly = true; pairing.AccessibleName = HostLanguage.T("配對或工作階段代碼", "Pairing or session code");
        Configure(copyCode, HostLanguage.T("複製代碼", "Copy code"), delegate {
            if (pairing.Text.Length == 0) return;
            // The clipboard throws ExternalException when another process holds it open, so the
            // message asks the user to retry.
            try { Clipboard.SetText(pairing.Text); Append(HostLanguage.T("代碼已複製。", "Code copied.")); }
            catch (ExternalException) { Append(HostLanguage.T("剪貼簿使用中，請再試一次。", "Clipboard busy. Try again.")); }
        });
        lanAddress.ReadOnly = true; lanAddress.AccessibleName = HostLanguage.T("同一區網的連線網址", "LAN connection URL");
        Configure(copyLan, HostLanguage.T("複製網址", "Copy URL"), delegate {
            if (lanAddress.Text.Length == 0) return;
            try { Clipboard.SetText(lanAddress.Text); Append(HostLanguage.T("區網網址已複製。", "LAN URL copied.")); }
            catch (ExternalException) { Append(HostLanguage.T("剪貼簿使用中，請再試一次。", "Clipboard busy. Try again.")); }
        });
        // BuildSettingsView must run before the first UpdateButtons call because it creates
        // lanCard, which UpdateButtons reads.
        BuildSettingsView(); ResumeLayout(true);
        Program.Extract(appFolder);
        // DoWork runs on a thread-pool thread; InstallDependencies logs through Append, which
        // marshals back to the UI thread.
        installer.DoWork += delegate { InstallDependencies(); };
        installer.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs eventArgs) {
            // An exception thrown in DoWork arrives here as eventArgs.Error, and its message
            // becomes the failure text.
            lastFailure = eventArgs.Error == null ? null : HostLanguage.T("元件安裝失敗。 ", "Component installation failed. ") + eventArgs.Error.Message;
            Append(lastFailure ?? HostLanguage.T("元件安裝完成。", "Components are ready."));
            // The pending start is cleared whether or not the install succeeded, so a failed
            // install does not start the host on a later run.
            bool startNow = startAfterInstall && eventArgs.Error == null;
            startAfterInstall = false; UpdateButtons(); if (startNow) StartHost();
        };
        output.Text = ""; wakeConfigPath = Path.Combine(settingsFolder, "wake-devices.json");
        var googleBundle = Path.Combine(appFolder, "google-desktop-public.json");
        var current = Path.Combine(settingsFolder, "google-desktop.json");
        // The OAuth file is chosen in this order: the public desktop JSON shipped in the extracted
        // files, google-desktop.json in settings, the path last picked in the browse dialog,
        // google-client.json in settings, or empty.
        config.Text = File.Exists(googleBundle) ? googleBundle : File.Exists(current) ? current : RestorePath("google-client-path.txt", Path.Combine(settingsFolder, "google-client.json"));
        // Google mode starts enabled only when a config file was found; an empty path does not
        // exist, so it stays off.
        google.Checked = File.Exists(config.Text);
        serverAddress.Text = ReadSetting("dashboard-address.txt");
        // With no saved service address, the address embedded as the "service.origin" resource is
        // used when present.
        if (String.IsNullOrWhiteSpace(serverAddress.Text)) using (var address = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("service.origin")) if (address != null) using (var reader = new StreamReader(address)) serverAddress.Text = reader.ReadToEnd().Trim();
        UpdateButtons();
        // Runs after every control exists and while the language is still English, so the stored
        // caption keys are English.
        RememberCaptionKeys();
        HostLanguage.Locale = ReadSetting("desktop-language.txt");
        ApplyDisplaySettings();
        // Each activation re-reads the display setting files and reapplies only if something
        // differs from the current state.
        Activated += delegate { ReloadDisplaySettings(); };
        Shown += delegate {
            // After showing, a saved service address is opened without saving it again; otherwise
            // Google mode starts the host after the current message finishes, and otherwise focus
            // goes to the page rail.
            StartUpdateChecks(); if (!string.IsNullOrWhiteSpace(serverAddress.Text)) OpenServer(false); else if (google.Checked) BeginInvoke((Action)(() => RequestStart(false))); else FocusOverview();
        };
    }
    /// <summary>
    /// Returns the trimmed file contents, or an empty string when the file is missing or cannot be
    /// read, so callers only ever test for content.
    /// </summary>
    private string ReadSetting(string file) {
        try { var path = Path.Combine(settingsFolder, file); return File.Exists(path) ? File.ReadAllText(path).Trim() : ""; }
        catch (IOException) { return ""; } catch (UnauthorizedAccessException) { return ""; }
    }
    /// <summary>
    /// Returns the saved path if that file still exists, else the fallback if it exists, else an
    /// empty string.
    /// </summary>
    private string RestorePath(string key, string fallback) { var path = ReadSetting(key); return File.Exists(path) ? path : File.Exists(fallback) ? fallback : ""; }
    /// <summary>
    /// Creates the settings folder on demand; failures are logged rather than thrown, so a setting
    /// may silently not persist.
    /// </summary>
    private void SaveSetting(string name, string value) { try { Directory.CreateDirectory(settingsFolder); File.WriteAllText(Path.Combine(settingsFolder, name), value); } catch (IOException) { Append(HostLanguage.T("無法儲存設定供下次使用。", "Unable to save this setting.")); } catch (UnauthorizedAccessException) { Append(HostLanguage.T("無法儲存設定供下次使用。", "Unable to save this setting.")); } }
    static bool TryDashboard(string address, out Uri dashboard) {
        dashboard = null;
        Uri parsed;
        if (!Uri.TryCreate(address.Trim(), UriKind.Absolute, out parsed) || String.IsNullOrEmpty(parsed.Host) ||
            (parsed.Scheme != Uri.UriSchemeHttps && !(parsed.Scheme == Uri.UriSchemeHttp && parsed.IsLoopback)) ||
            parsed.UserInfo.Length != 0 || parsed.Query.Length != 0 || parsed.Fragment.Length != 0 ||
            (parsed.AbsolutePath != "/" && parsed.AbsolutePath.TrimEnd('/') != "/app")) return false;
        dashboard = new Uri(parsed, "/app");
        return true;
    }
    /// <summary>
    /// Runs on a worker thread: a GET to /account/status without following redirects and with
    /// 5.5-second timeouts, sent directly for loopback addresses. It throws unless the reply is 200
    /// with a JSON object whose "signedIn" is a boolean and whose "devices" is an array.
    /// </summary>
    static void CheckServer(Uri dashboard) {
        var request = (HttpWebRequest)WebRequest.Create(new Uri(dashboard, "/account/status"));
        request.AllowAutoRedirect = false; request.Timeout = 5500; request.ReadWriteTimeout = 5500;
        if (dashboard.IsLoopback) request.Proxy = null;
        using (var response = (HttpWebResponse)request.GetResponse()) using (var stream = new StreamReader(response.GetResponseStream())) {
            // A missing Content-Length is reported as -1 and passes this check; the character
            // limit below still caps the body.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 16384L) throw new InvalidDataException(HostLanguage.T("裝置服務回應無效。", "Invalid device service response."));
            // The buffer is one character longer than the limit, so filling it completely means
            // the body exceeded 16384 characters.
            var buffer = new char[16385]; var read = stream.ReadBlock(buffer, 0, buffer.Length);
            if (read == buffer.Length) throw new InvalidDataException(HostLanguage.T("裝置服務回應太長。", "The device service response is too long."));
            var status = new JavaScriptSerializer().DeserializeObject(new String(buffer, 0, read)) as Dictionary<string, object>;
            object signedIn, devices;
            if (status == null || !status.TryGetValue("signedIn", out signedIn) || !(signedIn is bool) || !status.TryGetValue("devices", out devices) || !(devices is object[])) throw new InvalidDataException(HostLanguage.T("這個網址沒有提供 VelvaLin Connect 帳號服務。", "This URL does not provide the VelvaLin Connect account service."));
        }
    }
    /// <summary>
    /// async void UI handler; connectingServer blocks overlapping checks, and an invalid address
    /// only sets an error when no check is already running.
    /// </summary>
    private async void OpenServer(bool save) {
        if (connectingServer || !TryDashboard(serverAddress.Text, out var dashboard)) { if (!connectingServer) { lastFailure = HostLanguage.T("請輸入服務的 HTTPS 網址。本機測試可使用 http://localhost:連接埠。", "Enter an HTTPS service URL. For local testing, use http://localhost:port."); UpdateButtons(); } return; }
        connectingServer = true; lastFailure = null; UpdateButtons();
        try {
            // Keep device discovery asynchronous so a slow service cannot
            // freeze the native settings window while it is checking a URL.
            var linkUrl = await Task.Run(() => { CheckServer(dashboard); return OpenServerLink(dashboard); });
            // The window may have closed during the await, so no control is touched after that.
            if (IsDisposed || Disposing) return;
            // When saving, the normalized /app address replaces what was typed.
            if (save) { serverAddress.Text = dashboard.AbsoluteUri; SaveSetting("dashboard-address.txt", dashboard.AbsoluteUri); }
            // A null link means the runtime was unavailable or the service answered "legacy"; the
            // plain dashboard is opened instead of the binding page.
            if (linkUrl == null) Append(HostLanguage.T("目前的共用服務使用瀏覽器裝置 ID。升級共用服務後可使用 Windows 的固定裝置 ID。", "This service uses a browser device ID. Update the service to use the fixed Windows device ID."));
            OpenDesktop(linkUrl ?? dashboard.AbsoluteUri);
        }
        catch (Exception error) { if (IsDisposed || Disposing) return; lastFailure = HostLanguage.T("無法連接裝置服務。請確認網址與網路。", "Could not connect to the device service. Check the URL and network."); Append(lastFailure + " " + error.GetBaseException().Message); }
        finally { connectingServer = false; if (!IsDisposed && !Disposing) UpdateButtons(); }
    }
    /// <summary>
    /// Runs windows_hub_link.py through runpy with the extracted folder on sys.path, passing the
    /// parameter and the owner store path. On a worker thread it may first extract the bundled
    /// runtime; it returns null when no runtime is ready, throws IOException on a 25-second timeout
    /// or non-zero exit, and otherwise returns trimmed standard output.
    /// </summary>
    private string WindowsIdentityResult(string parameter) {
        if (!RuntimeReady && Program.RuntimeResource != null) InstallDependencies();
        if (!RuntimeReady) return null; var ownerStore = Path.Combine(settingsFolder, "owner.db");
        var runner = @"-B -c ""import os,sys,runpy; sys.path.insert(0,os.getcwd()); runpy.run_path('windows_hub_link.py',run_name='__main__')"" " + Quote(parameter) + " " + Quote(ownerStore);
        // Both output pipes are drained asynchronously before waiting, so a child that writes a
        // lot is not blocked on a full pipe while this thread waits.
        using (var process = Process.Start(Command(Python, runner))) { var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync(); if (!process.WaitForExit(25000)) { try { process.Kill(); } catch (InvalidOperationException) { } throw new IOException(HostLanguage.T("共用服務確認裝置身分逾時，請再試一次。", "The device identity check timed out. Try again.")); } Task.WaitAll(output, error); if (process.ExitCode != 0) throw new IOException(HostLanguage.T("無法確認這台 Windows 電腦的固定裝置 ID。", "Could not verify the fixed ID for this Windows computer.")); return output.Result.Trim(); }
    }
    /// <summary>
    /// The returned link must match the dashboard's scheme, host and port, use the path
    /// /windows/bind with no query, and carry a fragment of exactly "#id=" plus 43 URL-safe base64
    /// characters, "&amp;verifier=" and 43 more; anything else throws.
    /// </summary>
    private string OpenServerLink(Uri dashboard) { var result = WindowsIdentityResult(dashboard.AbsoluteUri); if (result == null || result == "legacy") return null; Uri url; if (!Uri.TryCreate(result, UriKind.Absolute, out url) || url.GetLeftPart(UriPartial.Authority) != dashboard.GetLeftPart(UriPartial.Authority) || url.AbsolutePath != "/windows/bind" || url.Query.Length != 0 || !Regex.IsMatch(url.Fragment, @"\A#id=[A-Za-z0-9_-]{43}&verifier=[A-Za-z0-9_-]{43}\z")) throw new IOException(HostLanguage.T("共用服務未能確認這台 Windows 電腦的固定裝置 ID。", "The service could not verify the fixed ID for this Windows computer.")); return url.AbsoluteUri; }
    /// <summary>
    /// Opens the address as an app window through msedge.exe when found under Program Files (x86),
    /// Program Files or the local app data folder, otherwise through the shell, then minimizes this
    /// window and removes the opening cover. While the cover is up, the app page gets the elapsed
    /// opening time as ?opening=N.
    /// </summary>
    private void OpenDesktop(string url) {
        if (openingCover != null && url == GoogleOrigin + "/app") url += "?opening=" + openingCover.ElapsedMilliseconds;
        String[] roots = { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) };
        string edge = roots.Select(root => Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe")).FirstOrDefault(File.Exists);
        try { if (edge != null) Process.Start(new ProcessStartInfo(edge, "--app=" + Quote(url)) { UseShellExecute = false }); else Process.Start(ShellOpen(url)); WindowState = FormWindowState.Minimized; if (openingCover != null) openingCover.CloseCover(); }
        catch (Exception error) { lastFailure = HostLanguage.T("無法開啟裝置視窗。", "Unable to open the device window."); Append(lastFailure + " " + error.Message); UpdateButtons(); }
    }
    /// <summary>
    /// Buttons size to their captions with fixed padding; Command later turns AutoSize off again
    /// for buttons placed on cards.
    /// </summary>
    private static void Configure(Button button, string caption, EventHandler handler) { button.Text = caption; button.AutoSize = true; button.Padding = new Padding(7, 3, 7, 3); button.Click += handler; }
    /// <summary>
    /// Safe to call from any thread: before the handle exists or after disposal messages are
    /// dropped, and other threads are marshalled with BeginInvoke.
    /// </summary>
    private void Append(string message) { if (IsDisposed || !IsHandleCreated) return; if (InvokeRequired) BeginInvoke((Action<String>)Append, message); else output.AppendText(message + Environment.NewLine); }
    /// <summary>
    /// Derives every control state from the current fields, so it must run after any change to
    /// host, hostReady, lan, connectingServer, lastFailure, downloadPath or the Google checkbox.
    /// </summary>
    private void UpdateButtons() {
        bool running = host != null, working = installer.IsBusy;
        visitServer.Enabled = !connectingServer && !string.IsNullOrWhiteSpace(serverAddress.Text); forgetServer.Enabled = visitServer.Enabled;
        relaySettings.Enabled = !running && !working && google.Checked && lan == null;
        serverAddress.Enabled = !connectingServer;
        // Install stays available for the managed venv even when it is ready, which allows
        // reinstalling packages; bundled runtimes can only be prepared while not ready.
        prepare.Enabled = !running && !working && (Python == ManagedPython || !RuntimeReady); prepare.Text = (Program.RuntimeResource == null) ? HostLanguage.T("安裝元件", "Install components") : HostLanguage.T("準備內建元件", "Prepare components"); start.Enabled = !running && !working; stop.Enabled = running; open.Enabled = running && hostReady;
        google.Enabled = !running && !working && lan == null; lanSettings.Enabled = !running && !working; browse.Enabled = google.Enabled && google.Checked; config.Enabled = browse.Enabled;
        // Quick launch is editable while stopped, or while running with a desktop OAuth client,
        // since only that host start passes --quick-apps-config.
        offerFile.Enabled = !running && !working; clearFile.Enabled = offerFile.Enabled && downloadPath != null; allowUpload.Enabled = offerFile.Enabled; wakeConfigButton.Enabled = !working && google.Checked; quickConfigButton.Enabled = !working && google.Checked && lan == null && (!running || hostUsesDesktopClient); chosenFile.Text = downloadPath == null ? "" : Path.GetFileName(downloadPath);
        // While running, sign-in is enabled only for a ready host in Google mode, where
        // RequestStart opens the login page instead of starting.
        googleLogin.Enabled = lan == null && !working && (!running || (hostReady && hostUsesGoogle)); copyCode.Enabled = running && hostReady && pairing.Text.Length > 0;
        // The LAN address is shown only once the LAN host has reported ready.
        lanCard.Visible = lan != null; lanAddress.Text = running && hostReady && lan != null ? lan.ViewerUrl : ""; copyLan.Enabled = lanAddress.Text.Length != 0;
        // Status priority: connecting, then installing, then running (ready or starting), then
        // lastFailure, then LAN stopped, then stopped or "install first" depending on whether a
        // runtime is ready or bundled.
        status.Text = connectingServer ? HostLanguage.T("正在連接裝置服務…", "Connecting to device service…") : working ? HostLanguage.T("正在準備主機元件…", "Preparing host components…") : running ? hostReady ? lan == null ? HostLanguage.T("主機已啟動 · 僅此電腦", "Host running · This computer only") : HostLanguage.T("主機已啟動 · 區網 HTTPS", "Host running · LAN HTTPS") : HostLanguage.T("正在啟動主機…", "Starting host…") : lastFailure ?? (lan != null ? HostLanguage.T("區網模式已選取 · 主機已停止", "LAN mode selected · Host stopped") : RuntimeReady || Program.RuntimeResource != null ? HostLanguage.T("主機已停止", "Host stopped") : HostLanguage.T("首次啟動需要安裝主機元件", "Install host components before starting"));
        UpdateSettingsView(running, working);
    }
    /// <summary>
    /// Example: Google mode on, LAN enabled, so googleBeforeLan becomes true and Google mode is
    /// turned off; LAN later disabled, so Google mode comes back. Replacing one LAN setup with
    /// another leaves the remembered state untouched.
    /// </summary>
    private void ApplyLan(LocalNetworkOptions updated) {
        if (lan == null && updated != null) googleBeforeLan = google.Checked;
        bool restoreGoogle = lan != null && updated == null && googleBeforeLan;
        lan = updated;
        if (lan != null) google.Checked = false;
        else if (restoreGoogle) google.Checked = true;
        lastFailure = null; UpdateButtons();
    }
    /// <summary>
    /// Starts the background install; UpdateButtons afterwards sees installer.IsBusy and disables
    /// start, install and the other options.
    /// </summary>
    private void Prepare() { lastFailure = null; installer.RunWorkerAsync(); UpdateButtons(); }
    /// <summary>
    /// With a bundled runtime it extracts into a staging folder and moves it into place; otherwise
    /// it creates a venv with the Python launcher or python.exe and installs requirements.txt with
    /// pip. Failures throw IOException and surface in the worker's completion handler.
    /// </summary>
    private void InstallDependencies() {
        if (Program.RuntimeResource != null) {
            if (File.Exists(Python)) return;
            Directory.CreateDirectory(settingsFolder);
            // Extracting into a randomly named sibling folder and then moving it means the cache
            // folder only appears once it is complete.
            var staging = Path.Combine(settingsFolder, ".runtime-" + Guid.NewGuid().ToString("N"));
            try {
                Program.ExtractRuntime(staging);
                try { Directory.Move(staging, RuntimeCache); }
                catch (IOException) { if (!File.Exists(Python)) throw; }
            } finally { if (Directory.Exists(staging) && Path.GetDirectoryName(Path.GetFullPath(staging)) == settingsFolder) Directory.Delete(staging, true); }
            return;
        }
        // The marker is removed first, so a failed or interrupted install leaves the venv not
        // ready.
        if (File.Exists(ReadyFile)) File.Delete(ReadyFile);
        if (!File.Exists(ManagedPython)) {
            int created;
            // Win32Exception means the executable could not be started, so py.exe -3 is tried
            // first and python.exe second.
            try { created = RunCommand("py.exe", "-3 -m venv " + Quote(environmentFolder)); }
            catch (Win32Exception) {
                try { created = RunCommand("python.exe", "-m venv " + Quote(environmentFolder)); }
                catch (Win32Exception) { throw new IOException(HostLanguage.T("找不到 Python。請先安裝 Python 3.10 以上版本。", "Python was not found. Install Python 3.10 or later.")); }
            }
            if (created != 0) throw new IOException(HostLanguage.T("無法建立 Python 環境。", "Unable to create a Python environment."));
        }
        // pip reads requirements.txt from the extracted folder, which is the working directory of
        // every command.
        if (RunCommand(ManagedPython, "-m pip install --retries 1 -r requirements.txt") != 0) throw new IOException(HostLanguage.T("請確認能下載 Python 元件，再重試。", "Check that Python packages can be downloaded, then retry."));
        File.WriteAllText(ReadyFile, "ready");
    }
    /// <summary>
    /// Child processes run hidden in the extracted folder with both pipes redirected and UTF-8 on
    /// both sides; bytecode writing is disabled through the environment.
    /// </summary>
    private ProcessStartInfo Command(string executable, string arguments) {
        var info = new ProcessStartInfo(executable, arguments) { WorkingDirectory = appFolder, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
        info.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";
        info.StandardOutputEncoding = Encoding.UTF8;
        info.StandardErrorEncoding = Encoding.UTF8;
        return info;
    }
    /// <summary>
    /// Blocks until exit while every output and error line is streamed into the log; returns the
    /// exit code.
    /// </summary>
    private int RunCommand(string executable, string arguments) {
        using (var command = new Process { StartInfo = Command(executable, arguments) }) {
            command.OutputDataReceived += (sender, e) => { if (e.Data != null) Append(e.Data); };
            command.ErrorDataReceived += (sender, e) => { if (e.Data != null) Append(e.Data); };
            command.Start(); command.BeginOutputReadLine(); command.BeginErrorReadLine(); command.WaitForExit(); return command.ExitCode;
        }
    }
    /// <summary>
    /// Lower-case property names match the JSON keys returned by host_quick_apps.py; ToString
    /// supplies the text shown in the list.
    /// </summary>
    public class QuickLaunchEntry { public string id { get; set; } public string name { get; set; } public override string ToString() { return name; } }
    /// <summary>
    /// Called off the UI thread; same runtime preparation and pipe handling as
    /// WindowsIdentityResult, with a 20-second limit, parsing stdout as a JSON array of entries.
    /// </summary>
    private QuickLaunchEntry[] ReadQuickLaunchEntries() {
        if (!RuntimeReady && Program.RuntimeResource != null) InstallDependencies();
        if (!RuntimeReady) throw new IOException(HostLanguage.T("請先在「帳號與網路」準備主機元件。", "Prepare the host components under Account & network first."));
        using (var process = Process.Start(Command(Python, "-B host_quick_apps.py --list"))) {
            var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(20000)) { try { process.Kill(); } catch (InvalidOperationException) { } throw new IOException(HostLanguage.T("Windows 未及時回應應用程式查詢。", "Windows did not return the application list in time.")); }
            Task.WaitAll(output, error); if (process.ExitCode != 0) throw new IOException(HostLanguage.T("無法讀取 Windows 應用程式清單。", "Unable to read the Windows application list."));
            return new JavaScriptSerializer().Deserialize<QuickLaunchEntry[]>(output.Result);
        }
    }
    private void EditQuickApps() {
        // A missing, empty, malformed or unreadable file gives an empty selection; only the listed
        // exception types are absorbed, others propagate.
        var serializer = new JavaScriptSerializer(); string[] ids; try { ids = File.Exists(quickConfigPath) ? serializer.Deserialize<string[]>(File.ReadAllText(quickConfigPath)) ?? new string[0] : new string[0]; } catch (Exception error) { if (!(error is ArgumentException || error is InvalidOperationException || error is IOException || error is UnauthorizedAccessException)) throw; ids = new string[0]; }
        using (var editor = new Form { Text = HostLanguage.T("快速啟動應用程式", "Quick launch apps"), Font = Font, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false, Icon = Icon, ClientSize = new Size(445, 435), MinimumSize = new Size(415, 380) }) {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, Padding = new Padding(16) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Row 3 holds the list and takes all spare height; the other rows size to their
            // content.
            foreach (int row in new[] { 0, 1, 2, 3, 4, 5 }) layout.RowStyles.Add(row == 3 ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.AutoSize));
            editor.Controls.Add(layout);
            layout.Controls.Add(new Label { Text = HostLanguage.T("勾選要開放的 Windows 工具、Store 應用程式或遊戲。遠端夥伴取得本次操作許可後，即可從工具列啟動。", "Select which Windows tools, Store apps and games your partner can start from the toolbar after you approve control."), AutoSize = true, MaximumSize = new Size(395, 0), Margin = new Padding(3, 0, 3, 10) }, 0, 0);
            layout.Controls.Add(new Label { Text = HostLanguage.T("搜尋已安裝的應用程式", "Search installed apps"), AutoSize = true }, 0, 1);
            TextBox search = new TextBox { Dock = DockStyle.Fill, AccessibleName = HostLanguage.T("搜尋已安裝的應用程式", "Search installed apps"), Enabled = false };
            layout.Controls.Add(search, 0, 2);
            CheckedListBox choices = new CheckedListBox { CheckOnClick = true, IntegralHeight = false, Dock = DockStyle.Fill, AccessibleName = HostLanguage.T("可供快速啟動的應用程式", "Available quick launch apps"), HorizontalScrollbar = true };
            layout.Controls.Add(choices, 0, 3);
            Label status = new Label { Text = HostLanguage.T("正在讀取 Windows 應用程式…", "Reading Windows apps…"), AutoSize = true, MaximumSize = new Size(370, 0) };
            layout.Controls.Add(status, 0, 4);
            // The saved IDs seed the selection before the catalog loads; filtering marks list
            // rebuilds.
            QuickLaunchEntry[] catalog = new QuickLaunchEntry[0]; var selected = new HashSet<string>(ids, StringComparer.Ordinal); bool filtering = false;
            Action refresh = delegate {
                // Rebuilds the list from the catalog by case-insensitive substring match; items
                // added already checked would raise ItemCheck, which the filtering flag makes the
                // handler ignore.
                filtering = true; choices.BeginUpdate(); try { choices.Items.Clear(); foreach (var item in catalog) if (item.name.IndexOf(search.Text.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0) choices.Items.Add(item, selected.Contains(item.id)); } finally { choices.EndUpdate(); filtering = false; }
                // The count comes from the selection set, so it includes checked apps hidden by
                // the current search.
                status.Text = choices.Items.Count == 0 ? HostLanguage.T("沒有相符的應用程式。", "No matching apps.") : HostLanguage.T("已選取 ", "Selected: ") + selected.Count + HostLanguage.T(" 個應用程式", " apps");
            };
            search.TextChanged += delegate { refresh(); };
            // ItemCheck fires before the check state changes, so NewValue is the state being
            // applied.
            choices.ItemCheck += delegate(object sender, ItemCheckEventArgs args) {
                if (filtering) return; var item = (QuickLaunchEntry)choices.Items[args.Index];
                if (args.NewValue == CheckState.Checked) selected.Add(item.id); else selected.Remove(item.id);
                status.Text = HostLanguage.T("已選取 ", "Selected: ") + selected.Count + HostLanguage.T(" 個應用程式", " apps");
            };
            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 12, 0, 0) };
            var save = new Button(); Configure(save, HostLanguage.T("儲存", "Save"), delegate {
                // At most 32 apps may be saved.
                if (selected.Count > 32) { MessageBox.Show(editor, HostLanguage.T("一次最多可開放 32 個應用程式。", "Choose up to 32 apps."), editor.Text); return; }
                // The list is written to a uniquely named temp file and then swapped in with
                // Replace or Move, so readers do not see a half-written file; the finally block
                // removes the temp file if it is still there.
                var temporary = quickConfigPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { Directory.CreateDirectory(settingsFolder); File.WriteAllText(temporary, serializer.Serialize(selected.OrderBy(id => id).ToArray())); if (File.Exists(quickConfigPath)) File.Replace(temporary, quickConfigPath, null); else File.Move(temporary, quickConfigPath); editor.DialogResult = DialogResult.OK; }
                catch (Exception error) { if (!(error is IOException || error is UnauthorizedAccessException)) throw; MessageBox.Show(editor, HostLanguage.T("無法儲存快速啟動設定。 ", "Unable to save quick launch settings. ") + error.Message, editor.Text); }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            });
            var cancel = new Button { Text = HostLanguage.T("取消", "Cancel"), AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(save); buttons.Controls.Add(cancel); layout.Controls.Add(buttons, 0, 5);
            // Save stays disabled until the catalog loads, so saving cannot drop selections before
            // they are checked against installed apps.
            editor.AcceptButton = save; editor.CancelButton = cancel; save.Enabled = false;
            editor.Shown += async delegate {
                // After loading, saved IDs that no longer match an installed app are dropped from
                // the selection before the list is shown.
                try { var entries = await Task.Run(() => ReadQuickLaunchEntries()); if (editor.IsDisposed || !editor.IsHandleCreated) return; catalog = entries.OrderBy(item => item.name, StringComparer.CurrentCultureIgnoreCase).ToArray(); selected.IntersectWith(catalog.Select(item => item.id)); refresh(); save.Enabled = search.Enabled = true; }
                catch (Exception error) { if (!editor.IsDisposed && editor.IsHandleCreated) status.Text = HostLanguage.T("讀取失敗。 ", "Unable to read the list. ") + error.Message; }
            };
            Program.ScaleDialog(editor);
            HostLanguage.SetDirection(editor);
            editor.ShowDialog(this);
        }
    }
    /// <summary>
    /// Lower-case names mirror the JSON keys of the wake list file.
    /// </summary>
    public class WakeTarget { public string name { get; set; } public string mac { get; set; } public string id { get; set; } }
    public class WakeList { public WakeTarget[] devices { get; set; } }
    private void EditWakeDevices() {
        var serializer = new JavaScriptSerializer();
        using (var editor = new Form { Text = HostLanguage.T("遠端開機裝置", "Wake-on-LAN devices"), StartPosition = FormStartPosition.CenterParent, Size = new Size(630, 430), MinimumSize = new Size(460, 320), Font = Font, ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false, Icon = Icon }) {
            var table = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = true, AllowUserToDeleteRows = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, RowHeadersWidth = 28 };
            table.Columns.Add("name", HostLanguage.T("裝置名稱", "Device name"));
            table.Columns.Add("mac", HostLanguage.T("網路卡 MAC 位址", "Network adapter MAC address"));
            var note = new Label { Text = HostLanguage.T("輸入同一區網中已啟用 Wake-on-LAN 的電腦名稱與 MAC 位址。", "Enter the names and MAC addresses of computers with Wake-on-LAN enabled on the same network."), Dock = DockStyle.Top, Padding = new Padding(6), Height = 44 };
            // Each row keeps the device's stored ID in its Tag so that re-saving preserves it; if
            // the file cannot be read or parsed, a message is shown and the editor does not open.
            try { if (File.Exists(wakeConfigPath)) foreach (var target in serializer.Deserialize<WakeList>(File.ReadAllText(wakeConfigPath)).devices) table.Rows[table.Rows.Add(target.name, target.mac)].Tag = target.id; }
            catch (Exception error) { MessageBox.Show(this, HostLanguage.T("無法讀取喚醒裝置清單。 ", "Unable to read the wake list. ") + error.Message, Text); return; }
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft };
            var save = new Button(); Configure(save, HostLanguage.T("儲存", "Save"), delegate {
                var targets = new List<WakeTarget>(); var keys = new HashSet<string>();
                // Commits the cell being edited so its value is included in the save.
                table.EndEdit();
                foreach (DataGridViewRow row in table.Rows) {
                    if (row.IsNewRow) continue;
                    var name = Convert.ToString(row.Cells[0].Value).Trim();
                    // Separators are removed and letters upper-cased, so "aa-bb-cc-00-11-22"
                    // becomes "AABBCC001122".
                    var mac = Convert.ToString(row.Cells[1].Value).Trim().Replace(":", "").Replace("-", "").ToUpperInvariant();
                    // A row needs a 1 to 100 character name and twelve hex digits that are not all
                    // zero, with an even first byte (a MAC starting "01" gives 0x01, which is odd
                    // and rejected). Uniqueness is checked last, so only rows that pass every
                    // other test are recorded.
                    bool valid = name.Length > 0 && name.Length <= 100 && mac.Length == 12 && mac.All(Uri.IsHexDigit) && mac != "000000000000" && ((Convert.ToByte(mac.Substring(0, 2), 16) & 1) == 0) && keys.Add(mac);
                    // Stops at the first bad row and reports it with a one-based row number.
                    if (!valid) { MessageBox.Show(editor, HostLanguage.T("第 ", "Row ") + (row.Index + 1) + HostLanguage.T(" 列需要裝置名稱，以及唯一且有效的網路卡 MAC 位址。", " needs a name and a valid, unique MAC address."), editor.Text); return; }
                    // Existing rows keep their ID; new rows get a fresh GUID.
                    targets.Add(new WakeTarget { id = row.Tag as string ?? Guid.NewGuid().ToString("N"), name = name, mac = mac });
                }
                // Checked after validation, so a list over 256 devices is refused as a whole.
                if (targets.Count > 256) { MessageBox.Show(editor, HostLanguage.T("最多可儲存 256 台裝置。", "Save up to 256 devices.")); return; }
                var temporary = wakeConfigPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try { Directory.CreateDirectory(settingsFolder); File.WriteAllText(temporary, serializer.Serialize(new WakeList { devices = targets.ToArray() })); if (File.Exists(wakeConfigPath)) File.Replace(temporary, wakeConfigPath, null); else File.Move(temporary, wakeConfigPath); editor.DialogResult = DialogResult.OK; }
                catch (Exception error) { MessageBox.Show(editor, HostLanguage.T("無法儲存清單。 ", "Unable to save the list. ") + error.Message, editor.Text); }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            });
            var cancel = new Button { Text = HostLanguage.T("取消", "Cancel"), AutoSize = true, DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(save); buttons.Controls.Add(cancel); editor.Controls.Add(table); editor.Controls.Add(note); editor.Controls.Add(buttons); editor.CancelButton = cancel;
            Program.ScaleDialog(editor);
            HostLanguage.SetDirection(editor);
            editor.ShowDialog(this);
        }
    }
    /// <summary>
    /// Saving the chosen path lets RestorePath find it on the next launch.
    /// </summary>
    private void BrowseConfig() {
        using (var dialog = new OpenFileDialog { Filter = "Google OAuth JSON|*.json", CheckFileExists = true })
            if (dialog.ShowDialog(this) == DialogResult.OK) { config.Text = dialog.FileName; SaveSetting("google-client-path.txt", dialog.FileName); }
    }
    /// <summary>
    /// A JSON object with an "installed" key and no "web" key is a desktop client; a non-object
    /// throws InvalidDataException, which StartHost reports as an unreadable config.
    /// </summary>
    private static bool IsDesktopGoogleConfig(string file) { using (var reader = File.OpenText(file)) { var json = new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>; if (json == null) throw new InvalidDataException(); return json.ContainsKey("installed") && !json.ContainsKey("web"); } }
    /// <summary>
    /// The exception types that reading, decrypting or parsing relay settings can raise; callers
    /// rethrow anything else.
    /// </summary>
    private static bool RelaySettingsError(Exception error) { return error is IOException || error is UnauthorizedAccessException || error is System.Security.Cryptography.CryptographicException || error is FormatException || error is ArgumentException || error is InvalidOperationException || error is InvalidDataException; }
    /// <summary>
    /// Uses the last port that worked, or 8443 when the saved value is missing or outside 1024 to
    /// 65535; if that port cannot be bound exclusively on loopback, port 0 lets the OS pick one.
    /// The listener is stopped before returning, so the port is only probed, not held.
    /// </summary>
    private int AvailableLoopbackPort() {
        int preferred;
        if (!Int32.TryParse(ReadSetting("desktop-loopback-port.txt"), out preferred) || preferred < 1024 || preferred > 65535) preferred = 8443;
        foreach (int candidate in new[] { preferred, 0 }) {
            var listener = new TcpListener(IPAddress.Loopback, candidate);
            try { listener.ExclusiveAddressUse = true; listener.Start(); return ((IPEndPoint)listener.LocalEndpoint).Port; }
            catch (SocketException) { if (candidate == 0) throw; }
            finally { listener.Stop(); }
        }
        // The loop either returns a port or rethrows on the second candidate, so execution does
        // not reach here.
        throw new InvalidOperationException();
    }
    /// <summary>
    /// Start button and sign-in button share this path: with a ready Google host the sign-in button
    /// just opens the login page, and in LAN mode sign-in does nothing.
    /// </summary>
    private void RequestStart(bool login) {
        if (login && lan != null) return;
        if (host != null) {
            if (login && hostUsesGoogle && hostReady) OpenDesktop(GoogleOrigin + "/google/login");
            return;
        }
        if (login) google.Checked = true;
        // If Google mode lacks a config file, the file picker is shown, and the start is abandoned
        // if none is chosen.
        if (google.Checked && !File.Exists(config.Text)) { BrowseConfig(); if (!File.Exists(config.Text)) return; }
        loginOnReady = login;
        if (!RuntimeReady) {
            // The confirmation appears only when packages will be installed from the network; a
            // bundled runtime is prepared without asking.
            if (Program.RuntimeResource == null && MessageBox.Show(this, HostLanguage.T("此次啟動需要 Python 主機元件。現在安裝並繼續？", "This session requires Python host components. Install them and continue?"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            startAfterInstall = true; Prepare();
        } else StartHost();
    }
    /// <summary>
    /// Builds the host command line from the current mode and options and starts the process. Each
    /// failed precondition sets lastFailure or shows a message and returns without starting
    /// anything.
    /// </summary>
    private void StartHost() {
        // LAN mode never runs in Google mode; the previous pairing code is cleared before the new
        // process prints one.
        if (host != null) return; hostUsesGoogle = lan == null && google.Checked; pairing.Clear();
        if (lan != null) {
            // A false result is turned into IOException so it shares the error handling below.
            try { if (!lan.StillAvailable()) throw new IOException(); }
            catch (Exception error) { if (!(error is IOException || error is NetworkInformationException)) throw; lastFailure = HostLanguage.T("區網介面或憑證檔案已變更，請重新檢查區網連線設定。", "The LAN interface or certificate changed. Check LAN connection settings."); UpdateButtons(); return; }
        }
        if (hostUsesGoogle && !File.Exists(config.Text)) { MessageBox.Show(this, HostLanguage.T("請先選擇 Google OAuth 設定 JSON。", "Choose a Google OAuth JSON file first."), Text); return; }
        try { hostUsesDesktopClient = hostUsesGoogle && IsDesktopGoogleConfig(config.Text); }
        catch (Exception error) { if (!(error is IOException || error is UnauthorizedAccessException || error is ArgumentException || error is InvalidOperationException || error is InvalidDataException)) throw; lastFailure = HostLanguage.T("Google OAuth 設定無法讀取。請選擇 Google 提供的用戶端 JSON。", "Cannot read this Google OAuth configuration. Choose the Google client JSON file."); UpdateButtons(); return; }
        // Only desktop clients use a probed loopback port; other modes use 8443.
        try { hostPort = hostUsesDesktopClient ? AvailableLoopbackPort() : 8443; }
        catch (SocketException) { lastFailure = HostLanguage.T("無法取得本機登入連接埠。請重新啟動主機。", "Could not open the local sign-in port. Restart the host."); UpdateButtons(); return; }
        var script = lan == null ? "host.py" : "start_lan_host.py";
        // runpy runs the chosen script from the extracted folder with that folder on sys.path; LAN
        // mode adds its own arguments.
        var arguments = @"-B -u -c ""import os,sys,runpy; sys.path.insert(0,os.getcwd()); runpy.run_path('" + script + @"',run_name='__main__')""" + (lan == null ? "" : lan.HostArguments());
        if (hostUsesGoogle) arguments += " --google-config " + Quote(config.Text) + " --google-callback " + GoogleOrigin + (hostUsesDesktopClient ? "/" : "/google/callback");
        if (hostUsesDesktopClient) arguments += " --port " + hostPort + " --quick-apps-config " + Quote(quickConfigPath);
        if (lan == null) arguments += " --owner-store " + Quote(Path.Combine(settingsFolder, "owner.db"));
        if (hostUsesGoogle) {
            // An empty wake list is created when missing; if that fails the host still starts,
            // just without --wake-config.
            try { Directory.CreateDirectory(settingsFolder); if (!File.Exists(wakeConfigPath)) File.WriteAllText(wakeConfigPath, "{\"devices\":[]}"); arguments += " --wake-config " + Quote(wakeConfigPath); }
            catch (IOException error) { Append(HostLanguage.T("無法準備遠端開機裝置清單。 ", "Unable to prepare the wake list. ") + error.Message); }
            catch (UnauthorizedAccessException error) { Append(HostLanguage.T("無法準備遠端開機裝置清單。 ", "Unable to prepare the wake list. ") + error.Message); }
        }
        if (downloadPath != null) arguments += " --download " + Quote(downloadPath);
        if (allowUpload.Checked) arguments += " --allow-upload";
        var info = Command(Python, arguments);
        if (hostUsesDesktopClient) {
            // Relay settings are applied to the start info only for desktop clients; recognised
            // failures cancel the start.
            try { RelaySettings.Apply(info, settingsFolder); }
            catch (Exception error) { if (!RelaySettingsError(error)) throw; lastFailure = HostLanguage.T("無法套用連線中繼設定。請開啟進階設定後重新儲存。", "Could not apply relay settings. Open relay settings and save them again."); UpdateButtons(); return; }
        }
        var process = new Process { StartInfo = info, EnableRaisingEvents = true };
        // The process is captured in each handler so that output from a replaced process can be
        // ignored.
        process.OutputDataReceived += (sender, e) => OnHostLine(process, e.Data);
        process.ErrorDataReceived += (sender, e) => OnHostLine(process, e.Data);
        // Exited fires on a thread-pool thread, so the cleanup runs on the UI thread; an exit
        // before readiness is reported as a start failure with its exit code.
        process.Exited += delegate {
            if (IsHandleCreated && !IsDisposed) BeginInvoke((Action)delegate {
                if (host != process) return;
                if (!hostReady) lastFailure = HostLanguage.T("主機啟動失敗（結束碼 ", "Host failed to start (exit code ") + process.ExitCode + HostLanguage.T("）。請查看下方執行紀錄。", "). See the activity log.");
                host = null; hostReady = false; process.Dispose(); pairing.Clear(); Append(HostLanguage.T("主機已結束。", "The host process ended.")); UpdateButtons();
            });
        };
        // host is set before Start so that the earliest output lines already pass the host ==
        // process check in OnHostLine.
        try { lastFailure = null; host = process; hostReady = false; openingOnReady = lan == null; process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine(); UpdateButtons(); }
        catch (Exception error) { host = null; process.Dispose(); Append(HostLanguage.T("無法啟動主機。 ", "Unable to start the host. ") + error.Message); lastFailure = HostLanguage.T("無法啟動主機，請查看執行紀錄。", "Unable to start the host. See the activity log."); UpdateButtons(); }
    }
    private void OnHostLine(Process process, String line) {
        if (line == null || IsDisposed || !IsHandleCreated) return;
        BeginInvoke((Action)delegate {
            if (host != process) return;
            if (line.StartsWith("Session code: ", StringComparison.Ordinal) || line.StartsWith("Local owner pairing code: ", StringComparison.Ordinal)) { pairing.Text = line.Substring(line.IndexOf(": ", StringComparison.Ordinal) + 2); UpdateButtons(); return; }
            if (line.IndexOf("/google/callback?", StringComparison.Ordinal) < 0 && !(lan != null && line.StartsWith("URL: ", StringComparison.Ordinal))) Append(line);
            var ready = lan == null ? "http://127.0.0.1:" + hostPort : "https://" + lan.Address + ":8443";
            // On readiness a working desktop port is saved for reuse, and the sign-in or viewer
            // page is opened once.
            if (line.IndexOf("Running on " + ready, StringComparison.Ordinal) >= 0) { hostReady = true; if (hostUsesDesktopClient) SaveSetting("desktop-loopback-port.txt", hostPort.ToString()); UpdateButtons(); if (openingOnReady) { openingOnReady = false; if (loginOnReady && hostUsesGoogle) OpenDesktop(GoogleOrigin + "/google/login"); else OpenViewer(); } }
        });
    }
    /// <summary>
    /// Kills the process and waits up to three seconds; if it has not exited, host stays set so the
    /// user can retry and OnFormClosing keeps the window open.
    /// </summary>
    private void StopHost() {
        var current = host; if (current == null) return;
        try { if (!current.HasExited) current.Kill(); if (!current.WaitForExit(3000)) { Append(HostLanguage.T("主機尚未停止，請稍後重試。", "The host is still stopping. Try again shortly.")); return; } }
        catch (Win32Exception error) { Append(HostLanguage.T("無法停止主機。 ", "Unable to stop the host. ") + error.Message); return; }
        host = null; hostReady = false; current.Dispose(); pairing.Clear(); Append(HostLanguage.T("主機已停止。", "Host stopped.")); UpdateButtons();
    }
    /// <summary>
    /// LAN mode opens the LAN viewer, Google mode the app page on GoogleOrigin, and otherwise the
    /// local page on port 8443.
    /// </summary>
    private void OpenViewer() { if (hostReady) OpenDesktop(lan != null ? lan.ViewerUrl : (hostUsesGoogle ? GoogleOrigin + "/app" : "http://127.0.0.1:8443/")); }
    private void OpenPath(string path) { try { Process.Start(ShellOpen(path)); } catch (Exception error) { Append(HostLanguage.T("無法開啟。 ", "Unable to open. ") + error.Message); } }
    private static string Quote(string value) { return "\"" + value + "\""; }
    /// <summary>
    /// Mono 6.6 and later no longer hand a shell open to xdg-open, so away from Windows it is called
    /// directly.
    /// </summary>
    private static ProcessStartInfo ShellOpen(string target) { return Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", Quote(target)) { UseShellExecute = false } : new ProcessStartInfo(target) { UseShellExecute = true }; }
    /// <summary>
    /// Closing is refused while installing or while the host cannot be stopped; otherwise the
    /// extracted files are removed before the base handler runs.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) {
        if (installer.IsBusy) { e.Cancel = true; MessageBox.Show(this, HostLanguage.T("請等元件安裝結束再關閉。", "Wait for component installation to finish before closing."), Text); return; }
        StopHost(); if (host != null) { e.Cancel = true; return; }
        // Only the files Program.Files lists are deleted, then the folder without recursion; if
        // anything else remains, the error is ignored and the folder stays.
        try { foreach (string name in Program.Files) File.Delete(Path.Combine(appFolder, name)); Directory.Delete(appFolder); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        base.OnFormClosing(e);
    }
    /// <summary>
    /// The cover stays over the window while its predicate reports work in progress (a service
    /// check, an install or a host not yet ready); OpenDesktop can also close it early.
    /// </summary>
    internal void ShowOpening() {
        var cover = new HostOpeningCover(this, reduceDesktopMotion, () => connectingServer || installer.IsBusy || (host != null && !hostReady));
        openingCover = cover;
        cover.Disposed += delegate { openingCover = null; };
        cover.Bounds = ClientRectangle; cover.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right; Controls.Add(cover); cover.BringToFront();
        Shown += delegate { if (!cover.IsDisposed) cover.BeginOpening(); };
    }
    /// <summary>
    /// Builds the rail, header and five pages once; each page is a scrolling panel holding a
    /// vertical stack of fixed-size cards.
    /// </summary>
    private void BuildSettingsView() {
        Disposed += delegate { captionHint.Dispose(); };
        BackColor = HostStyle.Canvas; ForeColor = HostStyle.Ink;
        var rail = new Panel { Width = 182, Dock = DockStyle.Left, BackColor = HostStyle.Sidebar }; rail.Paint += delegate(object sender, System.Windows.Forms.PaintEventArgs e) { e.Graphics.DrawLine(Pens.Gainsboro, rail.Width - 1, 0, rail.Width - 1, rail.Height); };
        var brand = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, TabStop = false, AccessibleName = "VelvaLin Connect", AccessibleRole = AccessibleRole.Graphic };
        // The image is copied into a new bitmap so the resource stream can be closed; without the
        // resource, the form icon is used.
        using (var logo = typeof(Launcher).Assembly.GetManifestResourceStream("payload.velvalin-icon-192.png")) if (logo == null) brand.Image = Icon.ToBitmap();
            else using (var source = Image.FromStream(logo)) brand.Image = new Bitmap(source);
        var brandImage = brand.Image; brand.Disposed += delegate { brandImage.Dispose(); };
        Put(rail, brand, 18, 26, 36, 36, AnchorStyles.Top | AnchorStyles.Left);
        var brandName = LabelAt(rail, "VelvaLin Connect", 58, 25, 121, 37, 10.5f, true); brandName.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        var icons = new HostSymbol[] { HostSymbol.Devices, HostSymbol.Network, HostSymbol.Folder, HostSymbol.Log, HostSymbol.Tune };
        // Five rail items; index 4 is the Settings page, which has no pageTitles entry.
        for (var i = 0; i < pageButtons.Length; i++) {
            int target = i; var item = new HostNav(i == 4 ? HostLanguage.T("設定", "Settings") : pageTitles[i](), icons[i]);
            item.Click += delegate { ShowSettingsPage(target); }; pageButtons[i] = item; Put(rail, item, 10, 95 + i * 47, 162, 41, AnchorStyles.Top | AnchorStyles.Left);
        }
        var help = new HostNav(HostLanguage.T("使用說明", "Help"), HostSymbol.Help); help.Click += delegate { OpenPath(Path.Combine(appFolder, "README.md")); }; help.Dock = DockStyle.Bottom; help.Height = 56; rail.Controls.Add(help);
        var mobile = new HostNav(HostLanguage.T("手機版下載", "Mobile downloads"), HostSymbol.Devices);
        mobile.Click += delegate { if (hostReady && lan != null) OpenPath(new Uri(new Uri(lan.ViewerUrl), "/mobile").AbsoluteUri); else OpenPath(Path.Combine(appFolder, "mobile.html")); };
        // BringToFront changes the docking order of the two bottom-docked items, which decides
        // which one sits lower on the rail.
        mobile.Dock = DockStyle.Bottom; mobile.Height = 46; rail.Controls.Add(mobile); mobile.BringToFront();
        // The fill panel is added before the left rail so docking places the rail first and the
        // content takes the remaining space.
        var main = new Panel { Dock = DockStyle.Fill, Padding = new Padding(26, 22, 26, 18) }; Controls.Add(main); Controls.Add(rail);
        var header = new Panel { Dock = DockStyle.Top, Height = 84, Width = 620 };
        pageTitle.Font = new Font(Font.FontFamily, 21f, FontStyle.Bold); pageTitle.ForeColor = HostStyle.Ink; pageTitle.UseMnemonic = false; pageTitle.TextAlign = ContentAlignment.MiddleLeft;
        Put(header, pageTitle, 0, 0, 620, 44, Across);
        pageDescription.ForeColor = HostStyle.Muted; pageDescription.Font = new Font(Font.FontFamily, 9.5f); pageDescription.TextAlign = ContentAlignment.MiddleLeft;
        Put(header, pageDescription, 1, 44, 618, 25, Across);
        pageArea.Dock = DockStyle.Fill; main.Controls.Add(pageArea); main.Controls.Add(header);

        var hostStack = AddPage(0);
        var local = Card(hostStack, 166, HostLanguage.T("本機主機", "Local host"), true);
        LabelAt(local, HostLanguage.T("本機主機", "Local host"), 24, 16, 340, 34, 16f, true); status.AccessibleName = HostLanguage.T("主機狀態", "Host status"); status.TextAlign = ContentAlignment.MiddleLeft; status.AutoEllipsis = true;
        Put(local, hostDot, 25, 58, 11, 22, AnchorStyles.Top | AnchorStyles.Left); Put(local, status, 43, 52, 352, 34, Across);
        // Start and open share one position; UpdateSettingsView shows only one of them depending
        // on whether the host runs.
        Command(local, start, 24, 105, 128, true); Command(local, open, 24, 105, 128, true); Command(local, stop, 163, 105, 105);
        var pairingCard = Card(hostStack, 127, HostLanguage.T("裝置配對", "Device pairing"));
        CardHeading(pairingCard, HostSymbol.Key, HostLanguage.T("裝置配對", "Device pairing"));
        pairing.BorderStyle = BorderStyle.FixedSingle; pairing.BackColor = HostStyle.Field; pairing.ForeColor = HostStyle.Ink; pairing.Font = new Font("Consolas", 12f);
        // The code is masked by default; the Show button toggles the mask.
        pairing.UseSystemPasswordChar = true; Put(pairingCard, pairing, 22, 75, 378, 28, Across);
        pairingHint.Text = HostLanguage.T("啟動主機後即可取得配對代碼", "Start the host to get a pairing code"); pairingHint.BackColor = Color.White; pairingHint.ForeColor = HostStyle.Muted; pairingHint.TextAlign = ContentAlignment.MiddleLeft;
        // The hint sits over the code box, and UpdatePairingView shows exactly one of the two.
        Put(pairingCard, pairingHint, 22, 69, 377, 35, Across);
        Configure(revealCode, HostLanguage.T("顯示", "Show"), delegate { pairing.UseSystemPasswordChar = !pairing.UseSystemPasswordChar; revealCode.Text = pairing.UseSystemPasswordChar ? HostLanguage.T("顯示", "Show") : HostLanguage.T("隱藏", "Hide"); });
        Command(pairingCard, revealCode, 412, 67, 70, false, RightTop);
        Command(pairingCard, copyCode, 490, 67, 108, false, RightTop);
        // Any new code is masked again and the toggle caption reset.
        pairing.TextChanged += delegate { pairing.UseSystemPasswordChar = true; revealCode.Text = HostLanguage.T("顯示", "Show"); UpdatePairingView(); };
        var devices = Card(hostStack, 101, HostLanguage.T("同帳號裝置", "Account devices"));
        CardHeading(devices, HostSymbol.Devices, HostLanguage.T("同帳號裝置", "Account devices"));
        modeDescription.Font = new Font(Font.FontFamily, 9.5f); modeDescription.ForeColor = HostStyle.Muted; modeDescription.TextAlign = ContentAlignment.MiddleLeft; modeDescription.AutoEllipsis = true;
        Put(devices, modeDescription, 23, 55, 361, 31, Across); Command(devices, googleLogin, 413, 31, 185, false, RightTop);

        var accountStack = AddPage(1);
        var googleCard = Card(accountStack, 149, HostLanguage.T("Google 帳號", "Google account"));
        CardHeading(googleCard, HostSymbol.Account, HostLanguage.T("Google 帳號", "Google account")); Put(googleCard, google, 22, 56, 250, 27, AnchorStyles.Top | AnchorStyles.Left);
        config.BorderStyle = BorderStyle.FixedSingle; Put(googleCard, config, 22, 98, 376, 28, Across);
        Command(googleCard, browse, 412, 90, 186, false, RightTop);
        var service = Card(accountStack, 282, HostLanguage.T("共用服務", "Shared service"));
        CardHeading(service, HostSymbol.Network, HostLanguage.T("共用服務", "Shared service"));
        LabelAt(service, HostLanguage.T("服務網址", "Service URL"), 22, 54, 80, 28, 9.5f, false); serverAddress.BorderStyle = BorderStyle.FixedSingle;
        Put(service, serverAddress, 103, 58, 495, 28, Across);
        Command(service, visitServer, 22, 111, 134); Command(service, forgetServer, 165, 111, 103);
        LabelAt(service, HostLanguage.T("固定裝置 ID", "Device ID"), 22, 161, 106, 32, 10f, true); fixedDeviceId.AccessibleName = HostLanguage.T("這台 Windows 電腦的固定裝置 ID", "Fixed ID for this Windows computer"); fixedDeviceId.ReadOnly = true; fixedDeviceId.BackColor = HostStyle.Field; fixedDeviceId.Font = new Font("Consolas", 13f);
        Put(service, fixedDeviceId, 133, 161, 308, 31, Across);
        // Until an ID has loaded, this button loads or retries; afterwards it copies, and when the
        // clipboard is busy it selects the ID so it can be copied by hand.
        Configure(copyFixedDeviceId, HostLanguage.T("複製裝置 ID", "Copy ID"), delegate { if (fixedNumber == null) LoadFixedNumber(); else { try { Clipboard.SetText(fixedNumber); Append(HostLanguage.T("固定裝置 ID 已複製。", "Device ID copied.")); } catch (ExternalException) { fixedDeviceId.Focus(); fixedDeviceId.SelectAll(); Append(HostLanguage.T("剪貼簿使用中，請稍後再複製。", "Clipboard busy. Try copying again.")); } } });
        Command(service, copyFixedDeviceId, 456, 156, 142, false, RightTop);
        var pairingHelp = LabelAt(service, HostLanguage.T("Android 登入相同 Google 帳號，可輕點電腦或輸入這個 ID。若選用自架共用服務，請開啟該服務並選「使用這台 Windows 電腦」。", "On another device, sign in to the same Google account and select this computer or enter its ID. On a self-hosted service, choose “Use this Windows computer”."), 22, 204, 576, 61, 9.5f, false); pairingHelp.Anchor = Across; pairingHelp.ForeColor = HostStyle.Muted;
        var settings = Card(accountStack, 124, HostLanguage.T("連線設定", "Connection settings"));
        CardHeading(settings, HostSymbol.Tune, HostLanguage.T("連線設定", "Connection settings"));
        Command(settings, lanSettings, 22, 67, 103); Command(settings, relaySettings, 134, 67, 155); Command(settings, prepare, 298, 67, 138);
        lanCard = Card(accountStack, 124, HostLanguage.T("區網連線網址", "LAN connection URL")); CardHeading(lanCard, HostSymbol.Network, HostLanguage.T("區網連線網址", "LAN connection URL")); Put(lanCard, lanAddress, 22, 75, 440, 28, Across); Command(lanCard, copyLan, 477, 67, 121, false, RightTop);
        BuildUpdateCard(accountStack);

        var toolStack = AddPage(2);
        var transfer = Card(toolStack, 206, HostLanguage.T("檔案傳輸", "File transfer"));
        CardHeading(transfer, HostSymbol.Folder, HostLanguage.T("檔案傳輸", "File transfer"));
        chosenFile.AutoEllipsis = true; chosenFile.TextAlign = ContentAlignment.MiddleLeft; chosenFile.ForeColor = HostStyle.Muted;
        Put(transfer, chosenFile, 22, 58, 576, 26, Across);
        Command(transfer, offerFile, 22, 92, 182); Command(transfer, clearFile, 213, 92, 104); Put(transfer, allowUpload, 22, 150, 300, 29, AnchorStyles.Top | AnchorStyles.Left);
        var tools = Card(toolStack, 124, HostLanguage.T("主機工具", "Host tools"));
        CardHeading(tools, HostSymbol.Tune, HostLanguage.T("主機工具", "Host tools"));
        Command(tools, wakeConfigButton, 22, 66, 143); Command(tools, quickConfigButton, 174, 66, 115);

        var logStack = AddPage(3);
        var log = Card(logStack, 325, HostLanguage.T("主機記錄", "Host log"));
        CardHeading(log, HostSymbol.Log, HostLanguage.T("主機記錄", "Host log"));
        output.Multiline = true; output.ReadOnly = true; output.ScrollBars = ScrollBars.Vertical; output.BorderStyle = BorderStyle.FixedSingle;
        output.BackColor = HostStyle.Field; output.Font = new Font("Microsoft JhengHei UI", 9f);
        output.AccessibleName = HostLanguage.T("主機活動記錄", "Host activity log");
        Put(log, output, 22, 65, 576, 240, Across);

        var preferencesStack = AddPage(4);
        var display = Card(preferencesStack, 229, HostLanguage.T("顯示設定", "Display settings"));
        CardHeading(display, HostSymbol.Tune, HostLanguage.T("顯示設定", "Display settings"));
        LabelAt(display, HostLanguage.T("顯示語言", "Language"), 22, 60, 144, 32, 10f, false);
        languageChoice.AccessibleName = HostLanguage.T("顯示語言", "Language"); languageChoice.DropDownStyle = ComboBoxStyle.DropDownList;
        // Every language code gets a choice object once; RefreshLanguages filters these into the
        // combo box.
        foreach (var code in HostLanguage.Codes) languageOptions.Add(new HostLanguage.Choice(code));
        languageSearch.AccessibleName = HostLanguage.T("搜尋語言", "Search languages"); languageSearch.HandleCreated += delegate { UpdateSearchHint(); }; languageSearch.TextChanged += delegate { RefreshLanguages(); };
        Put(display, languageSearch, 166, 65, 182, 32, AnchorStyles.Top | AnchorStyles.Left); languageChoice.MaxDropDownItems = 16;
        Put(display, languageChoice, 360, 62, 236, 30, Across);
        motionChoice.Text = HostLanguage.T("減少動畫效果", "Reduce motion"); textChoice.Text = HostLanguage.T("放大介面文字", "Use larger text");
        Put(display, motionChoice, 22, 116, 420, 32, Across); Put(display, textChoice, 22, 165, 420, 32, Across);
        // SelectionChangeCommitted fires only for user choices, not when RefreshLanguages sets the
        // selection.
        languageChoice.SelectionChangeCommitted += delegate {
            var selected = languageChoice.SelectedItem as HostLanguage.Choice;
            if (selected != null) SetDisplaySetting("desktop-language.txt", selected.Code);
        };
        motionChoice.CheckedChanged += delegate { SetDisplaySetting("desktop-reduce-motion.txt", motionChoice.Checked ? "true" : "false"); };
        textChoice.CheckedChanged += delegate { SetDisplaySetting("desktop-large-text.txt", textChoice.Checked ? "true" : "false"); };

        // Undoes the SuspendLayout that AddPage applied to each page's stack, the first child of
        // each scroller.
        foreach (var page in settingsPages) page.Controls[0].ResumeLayout(true);
        ShowSettingsPage(0); FollowHeadingDpi();
    }
    /// <summary>
    /// Records every control whose font was set explicitly, plus labels, buttons, text boxes and
    /// combo boxes, with its authored font. refreshFonts rescales each by the form font's growth
    /// and the large-text factor; for example a 10-point baseline that becomes 12.5 points gives
    /// 1.25, so a 16-point heading becomes 20 points, or 23.2 with large text.
    /// </summary>
    private void FollowHeadingDpi() {
        var authored = new Dictionary<Control, Font>(); var scaled = new Dictionary<Control, Font>(); var pending = new Stack<Control>();
        pending.Push(this);
        while (pending.Count > 0) foreach (Control child in pending.Pop().Controls) {
            // ShouldSerializeValue reports whether the Font property was set explicitly rather
            // than inherited.
            if (TypeDescriptor.GetProperties(child)["Font"].ShouldSerializeValue(child) || child is Label || child is ButtonBase || child is TextBoxBase || child is ComboBox) authored.Add(child, child.Font);
            pending.Push(child);
        }
        var baseline = Font.SizeInPoints;
        refreshFonts = delegate {
            if (IsDisposed) return; var ratio = Font.SizeInPoints / baseline;
            foreach (var pair in authored) {
                var child = pair.Key; var original = pair.Value; var size = original.SizeInPoints * ratio * (largeDesktopText ? 1.16f : 1f);
                // Sizes within 0.025 points of the target are left alone, avoiding needless font
                // churn.
                if (Math.Abs(child.Font.SizeInPoints - size) < 0.025f) continue;
                // Only fonts created here are disposed when replaced; the authored originals are
                // kept as the scaling source.
                Font old; scaled.TryGetValue(child, out old); var replacement = new Font(original.FontFamily, size, original.Style, GraphicsUnit.Point, original.GdiCharSet); child.Font = replacement; scaled[child] = replacement; if (old != null) old.Dispose();
            }
        };
        // Mono's WinForms has no DpiChanged; the subscription sits in its own method so that Mono
        // never loads it.
        if (typeof(Form).GetEvent("DpiChanged") != null) FollowDpiChanges();
        // The last replacement fonts are released with the form.
        Disposed += delegate { foreach (var font in scaled.Values) font.Dispose(); };
    }
    /// <summary>
    /// NoInlining keeps the DpiChanged reference inside this method, so it is only resolved when
    /// the reflection check above finds the event.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void FollowDpiChanges() {
        // Deferred with BeginInvoke so the rescale runs after the framework has applied its own
        // DPI change.
        DpiChanged += delegate { BeginInvoke(refreshFonts); };
    }
    /// <summary>
    /// Registers a scroller in the page slot and returns the stack that Card adds rows to; layout
    /// stays suspended until BuildSettingsView resumes it.
    /// </summary>
    private TableLayoutPanel AddPage(int index) {
        var scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, TabStop = false };
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 0, Margin = Padding.Empty, Padding = new Padding(0, 0, 3, 0) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); layout.SuspendLayout(); scroller.Controls.Add(layout); pageArea.Controls.Add(scroller);
        settingsPages[index] = scroller; return layout;
    }
    /// <summary>
    /// Each card takes a new auto-sized row at the bottom of the stack, so cards appear in the
    /// order they are created.
    /// </summary>
    private HostCard Card(TableLayoutPanel stack, int height, string name, bool hero = false) {
        var card = new HostCard(hero, height) { Size = new Size(620, height), AccessibleName = name, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 13) };
        int row = stack.RowCount++; stack.RowStyles.Add(new RowStyle(SizeType.AutoSize)); stack.Controls.Add(card, 0, row); return card;
    }
    private void CardHeading(HostCard card, HostSymbol icon, string title) {
        Put(card, new HostGlyph(icon, HostStyle.Pale, HostStyle.Blue), 22, 16, 30, 30, AnchorStyles.Top | AnchorStyles.Left);
        LabelAt(card, title, 63, 13, 238, 37, 12f, true);
    }
    /// <summary>
    /// Places a child at design coordinates in a 620-wide card. For Across on a HostCard, the card
    /// keeps the margins itself: x = 22 and w = 576 give Stretch(child, 22, 22).
    /// </summary>
    private static void Put(Control parent, Control child, int x, int y, int w, int h, AnchorStyles anchor = AnchorStyles.Top | AnchorStyles.Left) { child.AutoSize = false; child.SetBounds(x, y, w, h); var card = parent as HostCard; child.Anchor = card != null && anchor == Across ? (AnchorStyles.Top | AnchorStyles.Left) : anchor; parent.Controls.Add(child); if (card != null && anchor == Across) card.Stretch(child, x, 620 - x - w); }
    private Label LabelAt(Control parent, string text, int x, int y, int w, int h, float size, bool bold) {
        var label = new Label { Text = text, Font = new Font(Font.FontFamily, size, bold ? FontStyle.Bold : FontStyle.Regular), TextAlign = ContentAlignment.MiddleLeft, ForeColor = HostStyle.Ink, AutoEllipsis = true };
        Put(parent, label, x, y, w, h, AnchorStyles.Top | AnchorStyles.Left); return label;
    }
    /// <summary>
    /// The cast requires a HostCommand, which every button field holds; command buttons get a fixed
    /// 38-unit height.
    /// </summary>
    private static void Command(Control parent, Button button, int x, int y, int width, bool primary = false, AnchorStyles anchor = AnchorStyles.Top | AnchorStyles.Left) {
        var command = (HostCommand)button;
        command.Primary = primary; command.Padding = Padding.Empty; Put(parent, button, x, y, width, 38, anchor);
    }
    /// <summary>
    /// Updates title, subtitle, rail selection and the visible page; opening the account page
    /// starts loading the device ID.
    /// </summary>
    private void ShowSettingsPage(int index) {
        currentPage = index;
        var subtitles = new string[] { HostLanguage.T("管理這台電腦的主機狀態與裝置配對。", "Manage this computer’s host and device pairing."), HostLanguage.T("設定 Google 同帳號模式、共用服務與區網連線。", "Manage your Google account, shared service and LAN connection."), HostLanguage.T("選擇分享的檔案，以及遠端裝置可使用的工具。", "Choose shared files and tools your remote partner can use."), HostLanguage.T("查看本次啟動、連線與元件準備的訊息。", "View startup, connection and component activity.") };
        pageTitle.Text = index == 4 ? HostLanguage.T("設定", "Settings") : pageTitles[index](); pageDescription.Text = index == 4 ? HostLanguage.T("選擇這台電腦的語言、文字大小與動畫效果。", "Choose the language, text size and animation for this computer.") : subtitles[index];
        for (var i = 0; i < settingsPages.Length; i++) { pageButtons[i].Selected = i == index; pageButtons[i].Invalidate(); settingsPages[i].Visible = i == index; }
        settingsPages[index].BringToFront();
        if (index == 1) LoadFixedNumber();
    }
    /// <summary>
    /// Runs once until success: a load in progress or a known ID returns at once. The result must
    /// be nine digits with no leading zero, and is shown grouped, so "123456789" becomes "123 456
    /// 789"; any failure shows a retry state.
    /// </summary>
    private async void LoadFixedNumber() {
        if (loadingFixedNumber || fixedNumber != null) return; loadingFixedNumber = true; failedFixedNumber = false; copyFixedDeviceId.Enabled = false; fixedDeviceId.Text = HostLanguage.T("正在讀取…", "Loading…");
        try {
            var number = await Task.Run(() => WindowsIdentityResult("--show-id"));
            if (IsDisposed || Disposing) return; if (number == null || !Regex.IsMatch(number, @"\A[1-9][0-9]{8}\z")) throw new InvalidOperationException();
            fixedNumber = number; fixedDeviceId.Text = number.Insert(6, " ").Insert(3, " "); copyFixedDeviceId.Text = HostLanguage.T("複製裝置 ID", "Copy ID");
        } catch { if (IsDisposed || Disposing) return; failedFixedNumber = true; fixedDeviceId.Text = HostLanguage.T("請確認主機元件已就緒", "Prepare host components first"); copyFixedDeviceId.Text = HostLanguage.T("重新讀取", "Try again"); }
        finally { loadingFixedNumber = false; if (!IsDisposed && !Disposing) copyFixedDeviceId.Enabled = true; }
    }
    private void FocusOverview() {
        pageButtons[currentPage].Focus();
    }
    /// <summary>
    /// Sends the accessible name to the search box as text through a window message; it needs a
    /// handle, so it also runs from HandleCreated.
    /// </summary>
    private void UpdateSearchHint() {
        if (languageSearch.IsHandleCreated) SendMessage(languageSearch.Handle, 0x1501, IntPtr.Zero, languageSearch.AccessibleName);
    }
    /// <summary>
    /// Fills the combo box with languages matching the search text and selects the current locale
    /// when it is among them.
    /// </summary>
    private void RefreshLanguages() {
        var query = languageSearch.Text.Trim(); languageChoice.BeginUpdate();
        try { languageChoice.Items.Clear(); foreach (var item in languageOptions) { if (!item.Matches(query)) continue; var index = languageChoice.Items.Add(item); if (item.Code == HostLanguage.Locale) languageChoice.SelectedIndex = index; } }
        finally { languageChoice.EndUpdate(); }
    }
    /// <summary>
    /// Ignored while ApplyDisplaySettings is running; after a write, even a failed one, the
    /// settings are reloaded from disk with force so the window reflects what was saved.
    /// </summary>
    private void SetDisplaySetting(string name, string value) {
        if (changingDisplay) return;
        try { WindowsUpdates.WriteSettingAtomic(Path.Combine(settingsFolder, name), value); } catch (IOException error) { MessageBox.Show(this, error.Message, Text); } catch (UnauthorizedAccessException error) { MessageBox.Show(this, error.Message, Text); }
        ReloadDisplaySettings(true);
    }
    /// <summary>
    /// Reads the three setting files; without force nothing is reapplied when all three match the
    /// current state.
    /// </summary>
    private void ReloadDisplaySettings(bool force = false) {
        var language = HostLanguage.Normalize(ReadSetting("desktop-language.txt"));
        bool motion = ReadSetting("desktop-reduce-motion.txt") == "true", large = ReadSetting("desktop-large-text.txt") == "true";
        if (!force && language == HostLanguage.Locale && motion == reduceDesktopMotion && large == largeDesktopText) return;
        HostLanguage.Locale = language; reduceDesktopMotion = motion; largeDesktopText = large;
        ApplyDisplaySettings();
    }
    /// <summary>
    /// Walks all controls once and stores English captions of labels, buttons and the form, and
    /// every accessible name. The update message, chosen-file label and status are left out because
    /// other code sets their text.
    /// </summary>
    private void RememberCaptionKeys() {
        var pending = new Stack<Control>(); pending.Push(this);
        while (pending.Count > 0) {
            var item = pending.Pop(); if ((item is Label || item is ButtonBase || item == this) && item != updateMessage && item != chosenFile && item != status) captionKeys.Add(item, item.Text); if (!String.IsNullOrEmpty(item.AccessibleName)) accessibleKeys.Add(item, item.AccessibleName);
            foreach (Control child in item.Controls) pending.Push(child);
        }
    }
    /// <summary>
    /// Reapplies language, layout direction, captions, tooltips and fonts in one pass, with
    /// changingDisplay set so control change events do not save back.
    /// </summary>
    private void ApplyDisplaySettings() {
        changingDisplay = true;
        try {
            // Clearing a non-empty search raises TextChanged, which rebuilds the list; an empty
            // search needs a direct rebuild.
            if (languageSearch.TextLength == 0) RefreshLanguages(); else languageSearch.Clear();
            // Fields holding codes, URLs, paths and the log stay left-to-right even when the
            // window switches direction.
            HostLanguage.SetDirection(this); foreach (Control item in new Control[] { fixedDeviceId, pairing, lanAddress, serverAddress, config, output }) item.RightToLeft = RightToLeft.No;
            motionChoice.Checked = reduceDesktopMotion; textChoice.Checked = largeDesktopText;
            foreach (var item in captionKeys) item.Key.Text = HostLanguage.FromEnglish(item.Value);
            foreach (var item in accessibleKeys) item.Key.AccessibleName = HostLanguage.FromEnglish(item.Value);
            // Texts that are not stored as caption keys are translated from their current wording
            // instead.
            UpdateSearchHint(); updateMessage.Text = HostLanguage.UpdateCaption(updateMessage.Text); lastFailure = HostLanguage.UpdateCaption(lastFailure);
            if (loadingFixedNumber) fixedDeviceId.Text = HostLanguage.T("正在讀取…", "Loading…");
            if (failedFixedNumber) { fixedDeviceId.Text = HostLanguage.T("請確認主機元件已就緒", "Prepare host components first"); copyFixedDeviceId.Text = HostLanguage.T("重新讀取", "Try again"); }
            revealCode.Text = pairing.UseSystemPasswordChar ? HostLanguage.T("顯示", "Show") : HostLanguage.T("隱藏", "Hide");
            // Re-running page selection and UpdateButtons rewrites titles and status in the new
            // language.
            ShowSettingsPage(currentPage); UpdateButtons();
            // Tooltips repeat each caption, so captions cut off by their bounds can still be read.
            foreach (var item in captionKeys) captionHint.SetToolTip(item.Key, item.Key.Text);
            if (refreshFonts != null) refreshFonts();
        } finally { changingDisplay = false; }
    }
    private void UpdatePairingView() {
        var hasCode = pairing.TextLength > 0; pairing.Visible = hasCode; pairingHint.Visible = !hasCode; revealCode.Enabled = hasCode;
    }
    /// <summary>
    /// The dot uses the ready tint once ready, blue while installing, connecting or starting, and
    /// muted otherwise; the status text changes colour whenever lastFailure is set.
    /// </summary>
    private void UpdateSettingsView(bool running, bool busy) {
        hostDot.Tint = hostReady ? Color.FromArgb(17, 132, 95) : busy || running || connectingServer ? HostStyle.Blue : HostStyle.Muted; hostDot.Invalidate(); status.ForeColor = lastFailure == null ? HostStyle.Ink : Color.FromArgb(152, 61, 39);
        start.Visible = !running; open.Visible = running; stop.Visible = running; modeDescription.Text = lan == null ? HostLanguage.T("使用 Google 帳號開啟裝置清單。", "Sign in with Google to view your devices.") : HostLanguage.T("區網模式啟用中", "LAN mode is on"); if (downloadPath == null) chosenFile.Text = HostLanguage.T("尚未選擇提供下載的檔案", "No file selected for sharing"); UpdatePairingView();
    }
    private string InstalledApp { get { return typeof(Launcher).Assembly.Location; } }
    private string UpdateSourcePath { get { return Path.Combine(settingsFolder, "update-feed.txt"); } }
    /// <summary>
    /// A saved source takes precedence; otherwise WindowsUpdates supplies a default for this
    /// executable, which may be empty.
    /// </summary>
    private string CurrentUpdateSource() { var saved = ReadSetting("update-feed.txt"); return saved.Length > 0 ? saved : WindowsUpdates.DefaultSource(InstalledApp); }
    /// <summary>
    /// Package-managed installs only show their version; the check and source buttons are not
    /// created.
    /// </summary>
    private void BuildUpdateCard(TableLayoutPanel stack) {
        var card = Card(stack, 151, HostLanguage.T("軟體更新", "Software updates")); CardHeading(card, HostSymbol.Devices, HostLanguage.T("軟體更新", "Software updates"));
        updateMessage.Text = HostLanguage.T("目前版本 ", "Current version ") + typeof(Launcher).Assembly.GetName().Version.ToString(3); if (WindowsUpdates.PackageManaged) updateMessage.Text += " · Microsoft Store"; updateMessage.ForeColor = HostStyle.Muted; updateMessage.AutoEllipsis = true; updateMessage.TextAlign = ContentAlignment.MiddleLeft;
        Put(card, updateMessage, 22, 51, 576, 31, Across);
        if (WindowsUpdates.PackageManaged) return;
        Configure(checkUpdate, HostLanguage.T("檢查更新", "Check updates"), delegate { CheckUpdates(); });
        Configure(changeFeed, HostLanguage.T("設定更新來源", "Update source"), delegate { EditFeed(); });
        Command(card, checkUpdate, 22, 94, 115); Command(card, changeFeed, 147, 94, 140);
    }
    /// <summary>
    /// Checks every four hours (14,400,000 ms); the first check is queued right after the window is
    /// shown.
    /// </summary>
    private void StartUpdateChecks() {
        if (WindowsUpdates.PackageManaged) return;
        updateTimer.Interval = 4 * 60 * 60 * 1000; updateTimer.Tick += delegate { CheckUpdates(); }; updateTimer.Start();
        BeginInvoke((Action)CheckUpdates);
    }
    /// <summary>
    /// Re-entry is blocked while a check runs. A previously staged update is read first, then a
    /// configured source may stage a newer one; the message reports ready, missing source or up to
    /// date.
    /// </summary>
    private async void CheckUpdates() {
        if (checkingForUpdate || IsDisposed || Disposing) return; checkingForUpdate = true; checkUpdate.Enabled = changeFeed.Enabled = false; var target = InstalledApp;
        updateMessage.Text = HostLanguage.T("正在檢查更新…", "Checking for updates…");
        try {
            var pending = await Task.Run(() => WindowsUpdates.Pending(target)); if (IsDisposed || Disposing) return; stagedUpdate = pending;
            var source = await Task.Run(() => CurrentUpdateSource());
            if (source.Length > 0) {
                var downloaded = await Task.Run(() => WindowsUpdates.Stage(source, target));
                if (IsDisposed || Disposing) return; if (downloaded != null) stagedUpdate = downloaded;
                // The first source that stages without error is saved, so later launches keep
                // using it.
                if (ReadSetting("update-feed.txt").Length == 0) WindowsUpdates.WriteSettingAtomic(UpdateSourcePath, source);
            }
            updateMessage.Text = stagedUpdate != null ? ReadyMessage() : source.Length == 0 ? HostLanguage.T("請設定發行者提供的更新來源。", "Set the update source provided by the publisher.") : HostLanguage.T("目前已是最新版本 ", "Up to date · ") + typeof(Launcher).Assembly.GetName().Version.ToString(3);
        } catch (Exception) { if (!IsDisposed && !Disposing) updateMessage.Text = stagedUpdate != null ? ReadyMessage() : HostLanguage.T("無法取得或驗證更新，稍後會重試。", "Could not fetch or verify the update. A retry is scheduled."); }
        finally { checkingForUpdate = false; if (!IsDisposed && !Disposing) { checkUpdate.Enabled = changeFeed.Enabled = true; } }
    }
    /// <summary>
    /// The install wording depends on whether the last queued install reported a failure.
    /// </summary>
    private string ReadyMessage() {
        return HostLanguage.T("版本 ", "Version ") + stagedUpdate.ToString(3) + (WindowsUpdates.LastApplyFailed(InstalledApp) ? HostLanguage.T(" 已下載。請關閉其他執行中的副本並確認程式資料夾可寫入。", " downloaded. Close other copies and check that the app folder is writable.") : HostLanguage.T(" 已下載，關閉程式時自動更新。", " downloaded. Close the app to install."));
    }
    /// <summary>
    /// Saving an empty value clears the source; otherwise ReleaseSource must accept the address and
    /// its normalized form is stored, and a successful save triggers a fresh check.
    /// </summary>
    private void EditFeed() {
        using (var dialog = new Form { Text = HostLanguage.T("設定更新來源", "Update source"), ClientSize = new Size(530, 137), StartPosition = FormStartPosition.CenterParent, Font = Font, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Icon = Icon }) {
            var label = new Label { Text = HostLanguage.T("發行者提供的 HTTPS 更新網址或 Windows 共用資料夾", "Publisher HTTPS update URL or Windows shared folder"), AutoSize = true, Left = 15, Top = 14 };
            var saved = ReadSetting("update-feed.txt"); var address = new TextBox { Left = 17, Top = 44, Width = 494, Text = saved.Length > 0 ? saved : WindowsUpdates.Resource("update.feed"), AccessibleName = HostLanguage.T("更新來源", "Update source location") };
            var save = new Button { Text = HostLanguage.T("儲存", "Save"), Left = 323, Top = 88, Width = 90, Height = 32 }; var cancel = new Button { Text = HostLanguage.T("取消", "Cancel"), Left = 422, Top = 88, Width = 90, Height = 32, DialogResult = DialogResult.Cancel };
            save.Click += delegate {
                try { var value = address.Text.Trim(); WindowsUpdates.WriteSettingAtomic(UpdateSourcePath, value.Length == 0 ? "" : new ReleaseSource(value).Address); dialog.DialogResult = DialogResult.OK; }
                catch (Exception) { MessageBox.Show(dialog, HostLanguage.T("請確認更新來源是完整的 HTTPS 網址或資料夾路徑，並確認設定資料夾可以寫入。", "Enter a complete HTTPS URL or folder path, and check that the settings folder is writable."), dialog.Text); }
            };
            dialog.Controls.AddRange(new Control[] { label, address, save, cancel }); dialog.AcceptButton = save; dialog.CancelButton = cancel;
            Program.ScaleDialog(dialog);
            HostLanguage.SetDirection(dialog);
            if (dialog.ShowDialog(this) == DialogResult.OK) CheckUpdates();
        }
    }
    /// <summary>
    /// A staged update is queued for install on any close except Windows shutdown; queueing errors
    /// are ignored so closing is not blocked.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) {
        updateTimer.Dispose();
        if (stagedUpdate != null && e.CloseReason != CloseReason.WindowsShutDown) { try { WindowsUpdates.QueueInstall(InstalledApp); } catch (Exception) { } }
        base.OnFormClosed(e);
    }
}
