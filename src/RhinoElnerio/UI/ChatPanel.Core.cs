using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.Kernel;
using Rhino;
using RhinoElnerio.AI;

namespace RhinoElnerio.UI
{
    public partial class ChatPanel : Panel
    {
        // ─── Panel identity and the active instance ──────────

        /// <summary>The id Rhino knows the chat panel by; the same Guid as the class attribute.</summary>
        public static Guid PanelId => new Guid("C5DF947C-26F3-4D36-A65A-2068A3182183");

        /// <summary>The chat panel that is open now, or null.</summary>
        public static ChatPanel Active => s_active;

        /// <summary>
        /// This is volatile because Active can be read off the UI thread. The most recently
        /// constructed panel wins.
        /// </summary>
        private static volatile ChatPanel s_active;

        // ─── MCP relay (an external client waits for the user's next line) ──

        private static readonly object s_mcpRelayLock = new object();
        /// <summary>
        /// Both relay fields are read and written only under s_mcpRelayLock.
        /// </summary>
        private static TaskCompletionSource<string> s_mcpRelayPromptTcs;
        private static bool s_mcpRelayActive;

        // ─── Shell modes, orders and fixed texts ─────────────

        private const string ShellModeChoose = "choose";
        private const string ShellModeDesktop = "desktop";
        private const string ShellModeByok = "byok";
        private const string ShellModeCli = "cli";

        /// <summary>The access-mode dropdown's rows: Desktop App, BYOK, Local CLI.</summary>
        private static readonly string[] NativeModeOrder = { ShellModeDesktop, ShellModeByok, ShellModeCli };

        /// <summary>The BYOK provider dropdown's rows, in the Settings dialog's order.</summary>
        private static readonly string[] ByokProviderOrder = { "openai_compatible", "anthropic", "openrouter", "deepseek" };

        private const int MaxDisplayMessages = 500;

        /// <summary>Words that mark a Grasshopper request as algorithmic, so the scripted strategy serves it.</summary>
        private static readonly string[] AlgorithmicGhKeywords =
        {
            "recursive", "recursion", "fractal", "l-system", "iterate", "iteration", "attractor",
            "perlin", "noise", "fibonacci", "phyllotaxis", "cellular automat", "branching",
            "subdivision", "algorithm", "script", "equation", "formula",
        };

        /// <summary>
        /// Each prefix ends in "Request: ", so the user's text is appended directly after it.
        /// </summary>
        private const string ByokGhModePrefix =
            "[GRASSHOPPER MODE] Build this as a Grasshopper definition on the open canvas, not as Rhino geometry. " +
            "Call list_available_gh_components for exact component names, then create_grasshopper_definition_from_json " +
            "with sliders for the key dimensions, and check get_gh_definition_state for solver errors before answering.\n" +
            "Request: ";

        private const string ByokGhScriptedPrefix =
            "[GRASSHOPPER SCRIPTED MODE] Build this as a Grasshopper definition whose logic lives in a C# Script or " +
            "Python Script component (give its code, script_inputs and script_outputs), driven by sliders for the key " +
            "values, using create_grasshopper_definition_from_json; then check get_gh_definition_state for solver errors.\n" +
            "Request: ";

        /// <summary>Thinking captions while the hosted Grasshopper endpoint works, advanced on a timer.</summary>
        private static readonly string[] _ghProgressMessages =
        {
            "Generating Grasshopper definition...",
            "Choosing components...",
            "Wiring connections...",
            "Setting slider values...",
            "Checking the definition...",
            "Still working. Larger definitions take longer...",
            "Almost there...",
            "This is taking longer than usual...",
        };

        /// <summary>
        /// The file name is fixed, so every panel construction overwrites the same file, including
        /// from other Rhino processes.
        /// </summary>
        private static readonly string ChatHtmlTempFile = Path.Combine(Path.GetTempPath(), "RhinoElnerio_chat.html");

        /// <summary>
        /// 0x1B is the Win32 virtual-key code for Escape, used with GetAsyncKeyState.
        /// </summary>
        private const int VK_ESCAPE = 0x1B;

        private static readonly Color _panelNavy = Color.FromArgb(4, 11, 20);

        /// <summary>
        /// This is checked once, and it gates the reflection hooks and the user32 call below.
        /// </summary>
        private static readonly bool s_isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        // ─── Configuration, orchestrator and request state ───

        private AIOrchestrator _orchestrator;
        private CancellationTokenSource _orchestratorInitCts;
        private Task _orchestratorInitTask;
        private WriteBehindQueue _writeBehindQueue;
        private SettingsDialog _settingsDialog;
        private bool _isSettingsDialogOpen;
        private AIGrasshopperClient _ghClient;
        private TelemetryClient _telemetryClient;

        /// <summary>
        /// Timer callbacks read this flag off the UI thread, which is why it is volatile.
        /// </summary>
        private volatile bool _isDisposed;
        private string _currentMode = "chat";
        private string _ghSubMode = "visual";

        private CancellationTokenSource _cts;
        /// <summary>
        /// This lock guards replacing and cancelling _cts.
        /// </summary>
        private readonly object _ctsLock = new object();
        private volatile bool _awaitingCancellation;
        private volatile bool _suppressResponseCallbacks;

        private readonly List<ChatMessage> _displayMessages = new List<ChatMessage>();
        private readonly object _displayMessagesLock = new object();
        private readonly StringBuilder _currentResponse = new StringBuilder();
        private int _currentResponseToolCount;
        private bool _currentResponseHadCreationTool;
        private bool _consultUsedGhTools;
        private string _activeChatId;
        private int _chatGeneration;
        private double _sessionCostUsd;
        private bool _awaitingConversationRating;
        private DateTime _lastConversationCompletedUtc;
        private string _pendingMcpFeedbackConversationId;
        private string _pendingModeHandoffSummary;
        private byte[] _pendingViewportImage;
        private string _pendingViewportMetadata;

        // Hosted Grasshopper generation
        private GHDefinitionJson _lastGHDefinition;
        private string _lastGHPrompt;
        private bool _lastGHDefinitionSolved;
        private bool _ghRepairAttempted;
        private string _lastGhStrategy;

        // MCP toolbar, shell and setup checks
        private bool _mcpToggleInProgress;
        private System.Threading.Timer _mcpToggleCooldown;
        private bool _desktopStartFailed;
        private bool _evidenceSubscribed;
        private System.Threading.Timer _evidenceRefreshTimer;
        private volatile bool _setupCheckRunning;
        private string _setupCheckMessage;
        private List<AppSetupStatus> _appSetupCache;
        /// <summary>
        /// CLI names are cached with case-insensitive keys, so "Claude" and "claude" share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, string> _cliPathCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Orchestrator event handlers, kept so they can be unwired
        private Action<string> _onTextDeltaHandler;
        private Action<string, string> _onToolCallStartHandler;
        private Action<string, bool, string, string> _onToolCallCompleteHandler;
        private Action _onResponseCompleteHandler;
        private Action<string> _onErrorHandler;
        private Action<string> _onImageCapturedHandler;
        private Action<string> _onContextInjectedHandler;
        private Action<string> _onPlanDetectedHandler;
        private Action<string> _onWatchActivityHandler;
        private Action<bool> _onProcessingChangedHandler;
        private Action<int, int> _onTurnProgressHandler;
        private Action<int, int, int, int, string> _onTurnCostHandler;
        private Action<int, int> _onContextBudgetUpdateHandler;
        private Action<int, int, int, string> _onSessionCostSummaryHandler;

        // ─── Web view and start-up ───────────────────────────

        private WebView _webView;
        private volatile bool _uiReady;
        /// <summary>
        /// The list is its own lock. It collects scripts sent before the page signals ready.
        /// </summary>
        private readonly List<string> _pendingJsCalls = new List<string>();
        private System.Threading.Timer _watchdogTimer;
        private string _guardPath;
        private System.Threading.Timer _webViewRepaintTimer;
        private System.Threading.Timer _panelResizeTimer;
        private System.Threading.Timer _escapePoller;
        private System.Threading.Timer _chromeResizeTimer;
        private EventHandler<EventArgs> _chromeResizeHandler;

        // ─── Native Eto shell ────────────────────────────────

        private Label _nativeBrandLabel;
        private DropDown _nativeAccessModeDropdown;
        private Button _nativeMenuButton;
        private bool _syncingNativeModeControls;
        private bool _nativeModeConfirmOpen;
        private string _nativeRenderedMode;
        private Panel _nativeSelectorRow;
        private TableLayout _nativeSelectorTable;
        private Panel _nativeSelectorLeft;
        private Panel _nativeSelectorTaskHost;
        private DropDown _nativeCliAgentDropdown;
        private DropDown _nativeByokProviderDropdown;
        private DropDown _nativeGhStrategyDropdown;
        private TableLayout _nativeGhStrategyRow;
        private Label _nativeTaskNote;
        private Panel _nativeTaskExtraHost;
        private Panel _nativeTaskNoteHost;
        private Panel _nativeWatchChipHost;
        private Drawable _nativeMcpDot;
        private UITimer _nativeMcpPulseTimer;
        private int _nativeMcpPulseFrame;
        private string _nativeDesktopAppId;
        private bool _nativeDetailsExpanded;
        private readonly List<string> _nativeHistoryIds = new List<string>();
        private EventHandler<EventArgs> _nativeStopMcpHandler;

        // Native rating panel
        private Label _nativeRatingLabel;
        private Button _nativeGoodButton;
        private Button _nativeOkButton;
        private Button _nativeBadButton;
        private Button _nativeSendFeedbackButton;
        private DropDown _nativeCategoryDropdown;
        private TextArea _nativeFeedbackNote;
        private Label _nativeTelemetryHint;

        // Native loading icon: the running bull and its caption
        private Drawable _loadingIcon;
        private Label _thinkingCaption;
        private UITimer _loadingIconTimer;
        private volatile bool _loadingIconActive;
        private volatile bool _loadingIconMoving;

        // ─── Construction ────────────────────────────────────

        /// <summary>
        /// Rhino creates the panel when it is first shown. The chat page loads into a web view; if
        /// it does not signal "ready" in time, the start-up watchdog switches to the compatibility UI.
        /// </summary>
        public ChatPanel()
        {
            DebugLog("ChatPanel: constructing");
            // The panel becomes Active before anything else runs, so code reached from here
            // already sees it.
            s_active = this;

            _config = AIConfig.Load();
            // Any secret that failed to decrypt marks the config load as failed.
            _configLoadFailed = _config.DecryptFailureCount > 0;
            // Only "gh" and "consult" are accepted from the saved preference. Any other value,
            // including null, starts in "chat".
            _currentMode = _config.PreferredMode == "gh" || _config.PreferredMode == "consult" ? _config.PreferredMode : "chat";
            // Anything other than "scripted" starts the Grasshopper sub-mode as "visual".
            _ghSubMode = _config.PreferredGhSubMode == "scripted" ? "scripted" : "visual";
            _writeBehindQueue = new WriteBehindQueue();

            Padding = new Padding(0);
            BackgroundColor = ThemePanelColor(GetThemeKey());

            // Crash guard: written now, removed once the page is ready or the watchdog has switched UI.
            // A guard left from the previous start means the page never loaded then; don't wait again.
            bool previousLoadFailed = false;
            // If the guard cannot be written, previousLoadFailed stays false and the normal 8 s
            // wait applies.
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoElnerio");
                Directory.CreateDirectory(dir);
                _guardPath = Path.Combine(dir, "webview_guard");
                previousLoadFailed = File.Exists(_guardPath);
                File.WriteAllText(_guardPath, DateTime.UtcNow.ToString("o"));
            }
            catch (Exception ex)
            {
                DebugLog("ChatPanel: crash guard not written: " + ex.Message);
            }

            // On Rhino 8 and later the page uses the title bridge.
            bool useTitleBridge = RhinoApp.Version.Major >= 8;
            _webView = new WebView();
            // The page calls C# by navigating to rhinoaurox://action/data ...
            _webView.DocumentLoading += (s, e) =>
            {
                string url = e.Uri?.OriginalString;
                if (url == null || !url.StartsWith("rhinoaurox://", StringComparison.OrdinalIgnoreCase))
                    return;
                // The custom-scheme navigation is cancelled so the page stays loaded. All other
                // URLs, including the temp page itself, load normally.
                e.Cancel = true;
                OnBridgeUrl(url);
            };
            // ... or, under WebView2, by setting document.title to the same URL plus "|n".
            _webView.DocumentTitleChanged += (s, e) =>
            {
                string title = _webView?.DocumentTitle;
                if (string.IsNullOrEmpty(title) || !title.StartsWith("rhinoaurox://", StringComparison.OrdinalIgnoreCase))
                    return;
                int bar = title.LastIndexOf('|');
                if (bar > 0 && bar < title.Length - 1 && title.Substring(bar + 1).All(char.IsDigit))
                    title = title.Substring(0, bar);
                OnBridgeUrl(title);
            };
            Content = _webView;

            // The chat page ships in Resources/ and speaks the same bridge as the compatibility page.
            try
            {
                string page = File.ReadAllText(Path.Combine(SettingsDialog.GetPluginResourcesDir(), "chat.html"));
                // The replace only takes effect if the page contains exactly "var webView2=false".
                // Otherwise the page keeps the navigation bridge.
                File.WriteAllText(ChatHtmlTempFile, useTitleBridge ? page.Replace("var webView2=false", "var webView2=true") : page, Encoding.UTF8);
                _webView.Url = new Uri(ChatHtmlTempFile);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[Rhino Elnerio] Chat page could not be loaded: " + ex.Message);
            }

            // The page has 8 seconds to signal ready.
            _watchdogTimer = new System.Threading.Timer(OnStartupWatchdogFired, null,
                previousLoadFailed ? 0 : 8000, Timeout.Infinite);

            InitializeOrchestrator();
        }

        private void OnBridgeUrl(string url)
        {
            try
            {
                // Errors are logged here so they do not escape into the web view's event handler.
                HandleBridgeMessage(url);
            }
            catch (Exception ex)
            {
                DebugLog("Bridge message failed: " + url + " -- " + ex);
            }
        }

        // ─── JavaScript calls into the page ──────────────────

        /// <summary>
        /// Runs a script in the chat page. Calls made before the page signals ready are queued and
        /// run in order by <see cref="FlushPendingJs"/>. Does nothing in the native UI.
        /// </summary>
        private void ExecuteJs(string script)
        {
            // In the native UI scripts are dropped, not queued.
            if (_useNativeUi || _isDisposed || string.IsNullOrEmpty(script))
                return;
            var webView = _webView;
            if (webView == null)
                return;

            // Scripts are queued until the page is ready and later run in the order they were
            // sent.
            if (!_uiReady)
            {
                lock (_pendingJsCalls)
                    _pendingJsCalls.Add(script);
                return;
            }

            try
            {
                webView.ExecuteScript(script);
            }
            catch (Exception ex)
            {
                DebugLog("ExecuteJs failed: " + ex.Message);
            }
        }

        private void FlushPendingJs()
        {
            string[] pending;
            // The list is copied and cleared under the lock, then the scripts run outside it. If
            // the page is still not ready, they go back into the queue in the same order.
            lock (_pendingJsCalls)
            {
                pending = _pendingJsCalls.ToArray();
                _pendingJsCalls.Clear();
            }
            foreach (var script in pending)
                ExecuteJs(script);
        }

        /// <summary>Asks the page to lay itself out again once a resize has settled.</summary>
        private void ScheduleWebViewRepaint()
        {
            if (_useNativeUi || _webView == null || _isDisposed)
                return;
            // Each call replaces the pending timer, so only the last resize within 150 ms triggers
            // a relayout. The timer fires on a pool thread, so RunOnUi moves the script back to
            // the UI thread.
            _webViewRepaintTimer?.Dispose();
            _webViewRepaintTimer = new System.Threading.Timer(_ =>
                RunOnUi(() => ExecuteJs("window.dispatchEvent(new Event('resize'))")),
                null, 150, Timeout.Infinite);
        }

        // ─── Native loading icon ─────────────────────────────

        /// <summary>The running bull and its caption, shown above the input while a request runs.</summary>
        private Control BuildNativeLoadingIcon()
        {
            _loadingIcon = new Drawable
            {
                Size = new Size(36, 22),
                Visible = false
            };
            _loadingIcon.Paint += (s, e) =>
            {
                string key = GetThemeKey();
                var palette = ChatThemes.Palette(key);
                // Palette index 6 is the accent colour, so a theme palette needs at least seven
                // entries.
                var accent = palette != null ? ThemeColor(palette[6])
                    : ChatThemes.IsLight(key) ? Color.FromArgb(156, 121, 36)
                    : key == "zinc" ? Color.FromArgb(184, 149, 62) : Color.FromArgb(255, 193, 94);
                // TickCount in seconds drives the animation, so frames depend on elapsed time, not
                // on how many ticks have run.
                RunningBull.Draw(e.Graphics, accent, ThemePanelColor(key), Environment.TickCount / 1000.0, _loadingIconMoving);
            };

            _thinkingCaption = new Label
            {
                Text = "",
                TextColor = AppearanceText(true),
                VerticalAlignment = VerticalAlignment.Center,
                Visible = false
            };

            // The interval is 0.05 s, about 20 repaints a second. The timer stops itself once the
            // icon is inactive or the panel is disposed.
            _loadingIconTimer = new UITimer { Interval = 0.05 };
            _loadingIconTimer.Elapsed += (s, e) =>
            {
                if (_isDisposed || !_loadingIconActive)
                {
                    _loadingIconTimer?.Stop();
                    return;
                }
                _loadingIcon?.Invalidate();
            };

            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Items = { _loadingIcon, _thinkingCaption }
            };
        }

        private void SetNativeLoadingIcon(bool active, string label)
        {
            if (_loadingIcon == null)
                return;

            _loadingIconActive = active;
            _loadingIconMoving = active;
            _loadingIcon.Visible = active;
            if (_thinkingCaption != null)
            {
                // A blank label becomes "Thinking...". "..." is added only when missing, so
                // "Loading" becomes "Loading..." and "Almost there..." is left as it is.
                string caption = string.IsNullOrWhiteSpace(label) ? "Thinking" : label.Trim();
                if (!caption.EndsWith("...", StringComparison.Ordinal))
                    caption += "...";
                _thinkingCaption.Text = active ? caption : "";
                _thinkingCaption.Visible = active;
            }

            if (active)
                _loadingIconTimer?.Start();
            else
                _loadingIconTimer?.Stop();
            _loadingIcon.Invalidate();
        }

        // ─── Theme helpers ───────────────────────────────────

        /// <summary>A palette entry ("#rrggbb") as a colour.</summary>
        private static Color ThemeColor(string hex)
        {
            // An entry that does not parse falls back to gray rather than throwing.
            return Color.TryParse(hex, out var color) ? color : Colors.Gray;
        }

        /// <summary>The panel background of a theme.</summary>
        private static Color ThemePanelColor(string themeKey)
        {
            var palette = ChatThemes.Palette(themeKey);
            // Palette index 0 is the panel background. The fixed light, zinc and navy colours
            // apply only when a theme has no palette.
            if (palette != null)
                return ThemeColor(palette[0]);
            string key = ChatThemes.Normalize(themeKey);
            if (ChatThemes.IsLight(key))
                return Color.FromArgb(245, 245, 245);
            if (key == "zinc")
                return Color.FromArgb(24, 24, 27);
            return _panelNavy;
        }

        /// <summary>Text colour of the native shell's headings, or of its muted notes.</summary>
        private Color AppearanceText(bool muted)
        {
            string key = GetThemeKey();
            var palette = ChatThemes.Palette(key);
            if (palette != null)
                return ThemeColor(palette[muted ? 4 : 3]);
            if (ChatThemes.IsLight(key))
                return muted ? Color.FromArgb(90, 90, 90) : Color.FromArgb(26, 26, 26);
            if (key == "zinc")
                return muted ? Color.FromArgb(82, 82, 91) : Color.FromArgb(245, 245, 248);
            return muted ? Color.FromArgb(107, 143, 173) : Color.FromArgb(234, 244, 255);
        }

        /// <summary>
        /// Themes with a nine-colour palette override the fixed light/zinc/navy input colours:
        /// the field colours while the input is live, the page colours while it is dimmed.
        /// </summary>
        private void ApplyNewInputPalette(bool dimmed)
        {
            if (_nativeInput == null)
                return;
            var palette = ChatThemes.Palette(GetThemeKey());
            if (palette == null)
                return;
            // Palette index 0 is the dimmed input's background and index 2 is the live one. Index
            // 4 is the dimmed text colour and index 3 the live one.
            _nativeInput.BackgroundColor = ThemeColor(palette[dimmed ? 0 : 2]);
            _nativeInput.TextColor = ThemeColor(palette[dimmed ? 4 : 3]);
        }

        // ─── Hosted Grasshopper helpers ──────────────────────

        /// <summary>Shows the solve result on the Grasshopper preview card. Takes a JSON-encoded string.</summary>
        private void SetGhPreviewSolveStatus(string encodedMessage)
        {
            ExecuteJs($"showGHSolveSuccess({encodedMessage})");
        }

        /// <summary>The runtime errors of the components on the open Grasshopper canvas.</summary>
        private static List<string> CollectGhSolverErrors()
        {
            var errors = new List<string>();
            try
            {
                var doc = Grasshopper.Instances.ActiveCanvas?.Document;
                if (doc == null)
                    return errors;
                foreach (var obj in doc.Objects)
                {
                    // Only active objects carry runtime messages. Other canvas objects, such as
                    // groups, are skipped.
                    if (!(obj is IGH_ActiveObject active))
                        continue;
                    var messages = active.RuntimeMessages(GH_RuntimeMessageLevel.Error);
                    if (messages.Count > 0)
                        errors.Add($"{obj.NickName}: {string.Join("; ", messages)}");
                }
            }
            catch (Exception ex)
            {
                DebugLog("CollectGhSolverErrors: " + ex.Message);
            }
            return errors;
        }

        /// <summary>
        /// After a definition is built on the canvas, shows the Rhino viewport in the chat so the
        /// result can be seen. Only with vision enabled in Settings.
        /// </summary>
        private async Task HandleGHVisionAfterBuild()
        {
            if (_config == null || !_config.EnableVision || _isDisposed)
                return;

            // Let Grasshopper's preview reach the viewport first.
            await Task.Delay(500).ConfigureAwait(false);
            RunOnUi(() =>
            {
                try
                {
                    var view = RhinoDoc.ActiveDoc?.Views?.ActiveView;
                    if (view == null)
                        return;
                    view.Redraw();
                    // The viewport is captured at 400×300 and sent to the chat as base64 PNG.
                    var bitmap = view.CaptureToBitmap(new System.Drawing.Size(400, 300));
                    if (bitmap == null)
                        return;
                    using (bitmap)
                    using (var ms = new MemoryStream())
                    {
                        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        ShowImage(Convert.ToBase64String(ms.ToArray()));
                    }
                }
                catch (Exception ex)
                {
                    DebugLog("HandleGHVisionAfterBuild: " + ex.Message);
                }
            });
        }

        // ─── Windows-only host hooks ─────────────────────────
        // Rhino 8 on Windows hosts the panel in WPF; these clear the margins and constraints that
        // leave a frame around it. Elsewhere there is nothing to fix and they return at once.

        private static void StripChromeElement(object element, object zero)
        {
            if (!s_isWindows || element == null || zero == null)
                return;
            foreach (var name in new[] { "Margin", "Padding", "BorderThickness" })
            {
                try
                {
                    var prop = element.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                    // A property is set only when its type exactly matches the type of the zero
                    // value passed in. Each property is tried separately, and one that fails does
                    // not stop the others.
                    if (prop != null && prop.CanWrite && prop.PropertyType == zero.GetType())
                        prop.SetValue(element, zero);
                }
                catch { }
            }
        }

        private static void StripChromeUpward(object element, object zero, int maxLevels)
        {
            if (!s_isWindows)
                return;
            object current = element;
            for (int level = 0; level < maxLevels && current != null; level++)
            {
                // The walk starts at the parent, so the element itself is not changed. It stops
                // after maxLevels steps, or at a null or unreadable Parent.
                try { current = current.GetType().GetProperty("Parent", BindingFlags.Public | BindingFlags.Instance)?.GetValue(current); }
                catch { current = null; }
                if (current != null)
                    StripChromeElement(current, zero);
            }
        }

        private static void FixGridConstraints(object element)
        {
            if (!s_isWindows || element == null)
                return;
            var type = element.GetType();
            void Set(string name, Func<Type, object> value)
            {
                try
                {
                    var prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                    if (prop != null && prop.CanWrite)
                        prop.SetValue(element, value(prop.PropertyType));
                }
                catch { }
            }
            // Let the hosting grid cell size the panel: no fixed size, no minimum, stretch both ways.
            Set("Width", t => double.NaN);
            Set("Height", t => double.NaN);
            Set("MinWidth", t => 0d);
            Set("MinHeight", t => 0d);
            // Enum.Parse uses the property's own type. If that type is not an enum with a Stretch
            // member, the exception is swallowed and the property is left unchanged.
            Set("HorizontalAlignment", t => Enum.Parse(t, "Stretch"));
            Set("VerticalAlignment", t => Enum.Parse(t, "Stretch"));
        }

        private static void StripWinFormsChrome(object controlObject)
        {
            if (!s_isWindows)
                return;
            object current = controlObject;
            for (int level = 0; level < 10 && current != null; level++)
            {
                var type = current.GetType();
                bool winForms = false;
                // WinForms controls are found by base-type name, so no WinForms reference is
                // needed.
                for (var t = type; t != null; t = t.BaseType)
                {
                    if (t.FullName == "System.Windows.Forms.Control") { winForms = true; break; }
                }
                if (winForms)
                {
                    foreach (var name in new[] { "Padding", "Margin" })
                    {
                        try
                        {
                            var prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                            if (prop != null && prop.CanWrite && prop.PropertyType.IsValueType)
                                prop.SetValue(current, Activator.CreateInstance(prop.PropertyType));
                        }
                        catch { }
                    }
                }
                try { current = type.GetProperty("Parent", BindingFlags.Public | BindingFlags.Instance)?.GetValue(current); }
                catch { current = null; }
            }
        }

        /// <summary>No piece installs the foreground WinEvent hook, so there is nothing to remove.</summary>
        private void UninstallForegroundHook()
        {
        }

        /// <summary>The key's state from user32 on Windows; 0 (not pressed) elsewhere.</summary>
        private static short GetAsyncKeyState(int vKey)
        {
            if (!s_isWindows)
                return 0;
            // This returns 0 off Windows or if the user32 call throws. On Windows the high bit of
            // the result is set while the key is held.
            try { return NativeGetAsyncKeyState(vKey); }
            catch { return 0; }
        }

        [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
        private static extern short NativeGetAsyncKeyState(int vKey);
    }
}
