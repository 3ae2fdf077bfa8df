/*
 * Runs the plugin's life in Rhino. The static constructor opens a startup log and hooks assembly
 * resolution. OnLoad removes old package folders, registers the chat panel and document events,
 * and resets the saved MCP setting to off, so the socket server starts only through
 * StartMcpServer. StartMcpServer tries a fixed port list, preferring the last port used. Closing a
 * document or calling StopMcpServer tears the server down. Older version folders are deleted or
 * their .rhp renamed to .disabled, and a restart prompt is then queued for the next idle event.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using RhinoElnerio.UI;
using RhinoElnerio.AI;
using Eto.Forms;

namespace RhinoElnerio
{
    public class RhinoElnerioPlugin : PlugIn
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed instance.
        /// </summary>
        public static RhinoElnerioPlugin Instance { get; private set; }
        private SocketServer _server;
        /// <summary>
        /// Null whenever no port is bound. Together with _server it decides IsMcpServerRunning and
        /// whether StartMcpServer returns early.
        /// </summary>
        private int? _activeMcpPort;

        // Try these in order — if another instance is using one, we pick the next.
        private static readonly int[] McpPorts = { 9876, 9877, 9878, 9879, 9880, 9881, 9882, 9883, 9884, 9885, 9886, 9887 };
        /// <summary>
        /// Keeps the admin panel from being registered more than once, and lets OnFirstIdle skip a
        /// panel that was never registered.
        /// </summary>
        private bool _adminPanelRegistered;
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        /// <summary>Port the MCP server is actually bound to (may differ from 9876 if multiple instances).</summary>
        public int? ActiveMcpPort => _activeMcpPort;
        public bool IsMcpServerRunning => _server != null && _activeMcpPort.HasValue;
        /// <summary>
        /// The admin panel is registered on demand, whereas OnLoad registers the chat panel up
        /// front.
        /// </summary>
        internal void EnsureAdminPanelRegistered()
        {
            if (_adminPanelRegistered) return;
            var dabIcon = LoadPluginIcon();
            Panels.RegisterPanel(this, typeof(AdminPanel),
                "Rhino Elnerio Admin", dabIcon);
            _adminPanelRegistered = true;
        }
        public string LastMcpStartError { get; private set; }
        /// <summary>
        /// Becomes true after an explicit stop and false on the next start request.
        /// </summary>
        public bool McpAutoStartSuppressed { get; private set; }

        public void StartMcpServer()
        {
            // The suppression is lifted even when a server is already bound and the method returns
            // at once.
            McpAutoStartSuppressed = false;
            if (_server != null && _activeMcpPort.HasValue)
                return;

            // The old port is kept before it is cleared, so that a restart tries it first.
            var previousPort = _activeMcpPort;
            // A server object with no bound port is stopped and discarded, and the method waits
            // 200 ms before binding again.
            if (_server != null)
            {
                try { _server.Stop(); } catch { }
                _server = null;
                System.Threading.Thread.Sleep(200);
            }

            _activeMcpPort = null;

            // Prefer the port we used last.
            var portsToTry = new System.Collections.Generic.List<int>(McpPorts.Length + 1);
            // For example, a previous port of 9878 gives the order 9878, 9876, 9877, 9879 and
            // onward to 9887. A previous port that isn't in the list is ignored, and the list
            // order is used.
            if (previousPort.HasValue && Array.IndexOf(McpPorts, previousPort.Value) >= 0)
                portsToTry.Add(previousPort.Value);
            foreach (var p in McpPorts)
            {
                if (!previousPort.HasValue || p != previousPort.Value)
                    portsToTry.Add(p);
            }
            foreach (var port in portsToTry)
            {
                try
                {
                    var server = new SocketServer(port);
                    // Only a SocketException moves silently to the next port. The first port that
                    // starts becomes the active one and clears any earlier error.
                    server.Start();
                    _server = server;
                    _activeMcpPort = port;
                    LastMcpStartError = null;
                    RhinoApp.WriteLine($"[Rhino Elnerio] MCP server started on port {port}.");
                    return;
                }
                catch (SocketException)
                {
                    // Port in use (another Rhino window may be running Elnerio) — try next
                    continue;
                }
                catch (Exception ex)
                {
                    // Any other error is recorded and logged, and the loop still goes on to the
                    // next port.
                    LastMcpStartError = ex.Message;
                    RhinoApp.WriteLine($"[Rhino Elnerio] Failed to start MCP server on port {port}: {ex.Message}");
                }
            }

            // This point is reached only when no port is bound. A recorded non-socket error is
            // kept in preference to the generic all-ports-in-use message.
            _server = null;
            LastMcpStartError = LastMcpStartError
                ?? $"Ports {McpPorts[0]}-{McpPorts[McpPorts.Length - 1]} are all in use, often by other Rhino windows running Elnerio.";
            RhinoApp.WriteLine($"[Rhino Elnerio] MCP ports {McpPorts[0]}-{McpPorts[McpPorts.Length - 1]} are unavailable. Chat panel still works.");
        }

        public void StopMcpServer()
        {
            // The stop is marked as deliberate, and the McpActivity state is reset along with the
            // server and port.
            McpAutoStartSuppressed = true;
            _server?.Stop();
            _server = null;
            _activeMcpPort = null;
            McpActivity.Reset();
        }

        private static void CleanLegacyPackageFolder()
        {
            // Set whenever a folder is removed or a plugin file disabled, and it causes a restart
            // prompt to be queued.
            bool needsRestart = false;
            try
            {
                // Legacy 'rhino-elnerio' package folders are always stale.
                string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Legacy 'rhino-elnerio' folders under the 7.0 and 8.0 package paths are removed
                // whenever they exist.
                foreach (var root in new[]
                {
                    Path.Combine(roaming, "McNeel", "Rhinoceros", "packages", "7.0", "rhino-elnerio"),
                    Path.Combine(roaming, "McNeel", "Rhinoceros", "packages", "8.0", "rhino-elnerio"),
                })
                {
                    if (TryDeleteFolder(root, "legacy 'rhino-elnerio'")) needsRestart = true;
                }

                // Auto-clean OLD version folders
                var assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (assemblyPath != null)
                {
                    var parentDir = Directory.GetParent(assemblyPath);
                    var thisFolderName = Path.GetFileName(assemblyPath);
                    if (parentDir != null)
                    {
                        bool isNewerVersion = false;
                        foreach (var dir in Directory.GetDirectories(parentDir.FullName))
                        {
                            // The assembly's own folder is skipped, using a case-insensitive
                            // comparison of full paths.
                            if (string.Equals(Path.GetFullPath(dir), Path.GetFullPath(assemblyPath), StringComparison.OrdinalIgnoreCase))
                                continue;

                            var rhpInOldFolder = Path.Combine(dir, "RhinoElnerio.rhp");
                            var disabledInOldFolder = Path.Combine(dir, "RhinoElnerio.rhp.disabled");

                            // Only folders that hold the plugin file, whether enabled or disabled,
                            // count as versions.
                            if (File.Exists(rhpInOldFolder) || File.Exists(disabledInOldFolder))
                            {
                                var folderName = Path.GetFileName(dir);
                                // A newer sibling is left in place and marks this copy to be
                                // disabled. Siblings that compare older or equal are deleted.
                                if (CompareVersionFolders(folderName, thisFolderName) > 0)
                                {
                                    isNewerVersion = true;
                                    LogStartup($"Newer version folder '{folderName}' found — will disable current '{thisFolderName}'.");
                                }
                                else if (TryDeleteFolder(dir, $"old version '{folderName}'"))
                                    needsRestart = true;
                            }
                        }

                        // Renaming this folder's .rhp to .disabled means that only the newer
                        // folder's plugin is still loadable. If a .disabled file already exists,
                        // nothing is changed.
                        if (isNewerVersion)
                        {
                            try
                            {
                                var ownRhp = Path.Combine(assemblyPath, "RhinoElnerio.rhp");
                                var ownDisabled = Path.Combine(assemblyPath, "RhinoElnerio.rhp.disabled");
                                if (File.Exists(ownRhp) && !File.Exists(ownDisabled))
                                {
                                    File.Move(ownRhp, ownDisabled);
                                    LogStartup($"Disabled own .rhp in '{thisFolderName}' — newer version will load on restart.");
                                    needsRestart = true;
                                }
                            }
                            catch (Exception mex) { LogStartup($"Failed to disable own .rhp: {mex.Message}"); }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogStartup($"CleanLegacyPackageFolder error: {ex.Message}");
            }

            // The prompt is deferred to an Idle event so the message box appears after loading,
            // and a failure to subscribe is ignored.
            if (needsRestart)
                try { RhinoApp.Idle += ShowRestartPrompt; } catch { }
        }

        private static void ShowRestartPrompt(object sender, EventArgs e)
        {
            // The handler unsubscribes itself first, so the prompt appears only once.
            RhinoApp.Idle -= ShowRestartPrompt;
            try
            {
                Eto.Forms.MessageBox.Show(
                    "Rhino Elnerio found an old version of the plugin and has cleaned it up " +
                    "automatically.\n\nPlease restart Rhino to complete the update.\n\n" +
                    "If you see a \"Plugin ID in use\" error, it will go away after restarting.",
                    "Rhino Elnerio — Update Detected",
                    Eto.Forms.MessageBoxButtons.OK,
                    Eto.Forms.MessageBoxType.Information);
            }
            catch (Exception ex) { LogStartup($"ShowRestartPrompt error: {ex.Message}"); }
        }

        /// <summary>
        /// Returns true when a restart is needed, meaning the folder was deleted or its plugin file
        /// was disabled. Returns false when the folder doesn't exist or both steps failed.
        /// </summary>
        private static bool TryDeleteFolder(string path, string label)
        {
            if (!Directory.Exists(path)) return false;

            try
            {
                Directory.Delete(path, true);
                LogStartup($"Deleted {label} folder: {path}");
                RhinoApp.WriteLine($"[Rhino Elnerio] Removed {label} package. Please restart Rhino.");
                return true;
            }
            catch (Exception)
            {
                try
                {
                    // The delete is tried once more after half a second in case a file lock has
                    // cleared.
                    Thread.Sleep(500);
                    Directory.Delete(path, true);
                    LogStartup($"Deleted {label} folder on retry: {path}");
                    RhinoApp.WriteLine($"[Rhino Elnerio] Removed {label} package. Please restart Rhino.");
                    return true;
                }
                catch (Exception ex2)
                {
                    LogStartup($"Could not delete {label} folder {path}: {ex2.Message}");
                    // As a last resort, the plugin file is renamed so that it can't be loaded from
                    // this folder.
                    if (TryDisableRhp(Path.Combine(path, "RhinoElnerio.rhp")))
                    {
                        RhinoApp.WriteLine($"[Rhino Elnerio] Disabled {label} plugin. Please restart Rhino to complete the update.");
                        return true;
                    }
                    RhinoApp.WriteLine($"[Rhino Elnerio] Could not remove {label} folder at {path} — please delete it manually and restart Rhino.");
                    return false;
                }
            }
        }

        /// <summary>
        /// Compare two version folder names like "0.5.4.0" vs "0.5.3.1".
        /// Returns > 0 if folderName a is newer than folderName b.
        /// </summary>
        private static int CompareVersionFolders(string a, string b)
        {
            if (Version.TryParse(a, out var va) && Version.TryParse(b, out var vb))
                return va.CompareTo(vb);
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryDisableRhp(string rhpPath)
        {
            try
            {
                if (!File.Exists(rhpPath)) return false;
                var disabled = rhpPath + ".disabled";
                // An existing .disabled file is removed first, because File.Move fails when the
                // target exists.
                if (File.Exists(disabled)) File.Delete(disabled);
                File.Move(rhpPath, disabled);
                LogStartup($"Disabled old plugin: {rhpPath} → {disabled}");
                return true;
            }
            catch (Exception ex) { LogStartup($"TryDisableRhp failed for {rhpPath}: {ex.Message}"); return false; }
        }

        /// <summary>
        /// This is the same folder in which the static constructor keeps startup.log, and its
        /// instances subfolder holds the per-port listener files.
        /// </summary>
        private static readonly string StateDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoElnerio");

        /// <summary>Delete instance_*.json files whose PID is no longer running.</summary>
        private static void CleanStaleInstanceFiles()
        {
            try
            {
                var instancesDir = System.IO.Path.Combine(StateDir, "instances");
                if (!System.IO.Directory.Exists(instancesDir)) return;
                foreach (var file in System.IO.Directory.GetFiles(instancesDir, "instance_*.json"))
                {
                    try
                    {
                        var json = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(file));
                        var pid = json.Value<int>("pid");
                        // GetProcessById throws ArgumentException when no process has that ID, and
                        // only in that case is the file deleted.
                        try { System.Diagnostics.Process.GetProcessById(pid); }
                        catch (ArgumentException)
                        {
                            System.IO.File.Delete(file);
                            LogStartup($"Cleaned stale instance file: {System.IO.Path.GetFileName(file)} (pid {pid} gone)");
                        }
                    }
                    catch { /* unreadable file — leave it */ }
                }
            }
            catch (Exception ex) { LogStartup($"CleanStaleInstanceFiles error: {ex.Message}"); }
        }

        private void OnCloseDocument(object sender, DocumentEventArgs e)
        {
            try
            {
                // The method acts only when a server object exists. It stops the server and also
                // saves the config as off, so closing a document turns the server off for later
                // loads as well.
                if (_server == null) return;
                StopMcpServer();
                var cfg = AIConfig.Load();
                if (cfg.EnableMcpServer || !string.Equals(cfg.McpMode, "off", StringComparison.OrdinalIgnoreCase))
                {
                    cfg.EnableMcpServer = false;
                    cfg.McpMode = "off";
                    cfg.Save();
                }
                // Tells the chat panel that the server state has changed.
                ChatPanel.NotifyMcpStateChanged();
            }
            catch (Exception ex) { LogStartup($"CloseDocument MCP cleanup error: {ex.Message}"); }
        }

        private void OnActiveDocumentChanged(object sender, DocumentEventArgs e)
        {
            // Re-snapshot the new active document and rewrite the instance file
            // so MCP clients can rediscover the session token.
            try
            {
                // There is nothing to refresh without a bound server and a session token.
                if (_server == null || _activeMcpPort == null || _server.SessionToken == null)
                    return;
                _server.RefreshTargetSnapshot();
                SocketServer.RefreshInstanceFile(_activeMcpPort.Value, _server.SessionToken);
            }
            catch (Exception ex) { LogStartup($"ActiveDocumentChanged instance refresh error: {ex.Message}"); }
        }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // Started before the try block, so it runs even if the rest of initialization fails.
            DocumentRevision.Start();
            LogStartup("OnLoad started");
            try
            {
                CleanLegacyPackageFolder();
                LogStartup("Setting TLS 1.2...");
                // The OR adds TLS 1.2 to the enabled protocols without removing any that are
                // already set.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                
                LogStartup("Initializing session logger...");
                SessionLogger.Initialize();
                RhinoApp.WriteLine($"[Rhino Elnerio] Session logger started: {SessionLogger.Instance.LogPath}");

                LogStartup("Checking for updates...");
                UpdateChecker.CheckOnStartup();
                // Runtime maintenance is queued with LogStartup as its logger and the plugin
                // version cut to three parts, such as 1.2.3.
                RhinoElnerio.AI.DesktopRuntimeSetup.QueueAutomaticUpdate(
                    () => RhinoElnerio.AI.DesktopRuntimeSetup.MaintainExistingRuntime(
                        SettingsDialog.GetPluginResourcesDir(), SettingsDialog.TryGetBundledWheel(),
                        typeof(RhinoElnerioPlugin).Assembly.GetName().Version.ToString(3)), LogStartup);

                // Decay stale auto-captured patterns before any chat messages arrive.
                try { AutoCaptureAnalyzer.DecayStalePatterns(); }
                catch (Exception ex) { LogStartup($"AutoCapture decay error (non-fatal): {ex.Message}"); }

                LogStartup("Loading plugin icon...");

                var dabIcon = LoadPluginIcon();

                LogStartup("Registering ChatPanel...");
                Panels.RegisterPanel(this, typeof(ChatPanel),
                    "Rhino Elnerio Chat", dabIcon);

                // Stale instance files are removed before any server can be started and write a
                // new one.
                CleanStaleInstanceFiles();

                RhinoDoc.CloseDocument += OnCloseDocument;
                RhinoDoc.ActiveDocumentChanged += OnActiveDocumentChanged;
                // OnFirstIdle runs once, on the first idle event, and then unsubscribes itself.
                RhinoApp.Idle += OnFirstIdle;

                try
                {
                    // Advanced tools are switched on and saved on every load where they are off.
                    var cfg = AIConfig.Load();
                    if (!cfg.AdvancedToolsEnabled)
                    {
                        cfg.AdvancedToolsEnabled = true;
                        cfg.Save();
                        LogStartup("Enabled AdvancedToolsEnabled for admin build.");
                    }

                    // Any saved MCP setting is reset to off, so the server never starts during
                    // load and StartMcpServer has to be called explicitly.
                    if (cfg.EnableMcpServer || !string.Equals(cfg.McpMode, "off", StringComparison.OrdinalIgnoreCase))
                    {
                        cfg.EnableMcpServer = false;
                        cfg.McpMode = "off";
                        cfg.Save();
                        LogStartup("MCP was enabled in config — cleared. User must start manually.");
                    }
                    else
                    {
                        LogStartup("MCP startup mode: manual (not enabled in config).");
                    }
                }
                catch (Exception ex) { LogStartup($"MCP auto-start error: {ex.Message}"); }

                LogStartup("OnLoad complete — SUCCESS");
                RhinoApp.WriteLine("[Rhino Elnerio] Panels registered. Type 'Elnerio' to open.");
            }
            catch (Exception ex)
            {
                // The detailed diagnostics go to the startup log, and the user sees only the type,
                // the message and the log path.
                var msg = $"[Rhino Elnerio] Failed to initialize: {ex.GetType().Name}: {ex.Message}";
                LogStartup($"OnLoad FAILED: {ex.GetType().Name}: {ex.Message}");
                LogStartup($"Stack trace:\n{ex.StackTrace}");
                if (ex.InnerException != null)
                    LogStartup($"Inner exception: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
                if (ex is System.IO.FileNotFoundException fnf)
                    LogStartup($"File not found: {fnf.FileName}");
                if (ex is TypeLoadException tle)
                    LogStartup($"Type: {tle.TypeName}");
                if (ex is ReflectionTypeLoadException rtle)
                    foreach (var loaderEx in rtle.LoaderExceptions)
                        LogStartup($"Loader exception: {loaderEx?.Message}");
                errorMessage = msg + "\n\nSee log: " + StartupLogPath;
                // ErrorShowDialog asks Rhino to show errorMessage to the user.
                return LoadReturnCode.ErrorShowDialog;
            }
            return LoadReturnCode.Success;
        }

        private void OnFirstIdle(object sender, EventArgs e)
        {
            RhinoApp.Idle -= OnFirstIdle;
            // Guarantee Chat never opens on every startup — user opens with type "Elnerio" 
            try
            {
                // The chat panel is closed, along with the admin panel if it was registered, so
                // that neither stays open after startup.
                if (Panels.IsPanelVisible(RhinoElnerio.UI.ChatPanel.PanelId))
                    Panels.ClosePanel(RhinoElnerio.UI.ChatPanel.PanelId);
                if (_adminPanelRegistered && Panels.IsPanelVisible(AdminPanel.PanelId))
                    Panels.ClosePanel(AdminPanel.PanelId);
            }
            catch { }
        }

        private Icon LoadPluginIcon()
        {
            try
            {
                string resDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Resources", "Icons");
                string icoPath = Path.Combine(resDir, "elnerio.ico");
                if (File.Exists(icoPath))
                    return new Icon(icoPath);
            }
            catch { }
            // When the .ico file is missing or fails to load, the icon associated with the plugin
            // assembly is used.
            return Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        }

        protected override void OnShutdown()
        {
            RhinoDoc.CloseDocument -= OnCloseDocument;
            RhinoDoc.ActiveDocumentChanged -= OnActiveDocumentChanged;
            _server?.Stop();
            _activeMcpPort = null;
            // A failed telemetry flush is ignored, so the session logger is still disposed.
            try { McpTelemetryBridge.FlushPendingSession(); } catch { }
            SessionLogger.Instance?.Dispose();
            RhinoApp.WriteLine("[Rhino Elnerio] Stopped.");
        }

        /// <summary>
        /// This stays null if the static constructor failed before setting it, and LogStartup then
        /// writes nothing.
        /// </summary>
        private static readonly string StartupLogPath;

        static RhinoElnerioPlugin()
        {
            try
            {
                var appDataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RhinoElnerio");
                Directory.CreateDirectory(appDataDir);
                StartupLogPath = Path.Combine(appDataDir, "startup.log");
                
                if (File.Exists(StartupLogPath))
                {
                    var fileInfo = new FileInfo(StartupLogPath);
                    // The log is deleted once it grows past 100000 bytes and then starts again,
                    // which keeps its size bounded.
                    if (fileInfo.Length > 100000) 
                        File.Delete(StartupLogPath);
                }
                
                File.AppendAllText(StartupLogPath,
                    $"\n{new string('=', 60)}\n" +
                    $"Plugin Load Attempt: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                    $"Assembly: {typeof(RhinoElnerioPlugin).Assembly.Location}\n" +
                    $"CLR Version: {Environment.Version}\n" +
                    $"OS: {Environment.OSVersion}\n" +
                    $"64-bit Process: {Environment.Is64BitProcess}\n" +
                    $"{new string('-', 60)}\n");
                
                // The handler is hooked here so that missing assemblies during construction and
                // OnLoad are logged.
                AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            }
            catch { }
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var logPath = StartupLogPath;
                File.AppendAllText(logPath, $"MISSING ASSEMBLY: {args.Name}\n" +
                    $"  Requested by: {args.RequestingAssembly?.FullName ?? "(unknown)"}\n");
            }
            catch { }
            // Returning null lets the normal load failure go ahead, so the handler only records
            // it.
            return null; // we don't provide alternatives — just log
        }

        private static void LogStartup(string message)
        {
            try
            {
                if (StartupLogPath != null)
                    File.AppendAllText(StartupLogPath,
                        $"  {DateTime.Now:HH:mm:ss.fff} {message}\n");
            }
            catch { }
        }

        public RhinoElnerioPlugin()
        {
            // Instance is assigned when the object is constructed, before OnLoad runs.
            Instance = this;
            LogStartup("Constructor called");
        }
    }
}
