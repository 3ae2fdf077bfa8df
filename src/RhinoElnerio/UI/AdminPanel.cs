/*
 * Builds a Rhino dock panel with Eto.Forms that shows status and controls for the MCP server,
 * watch mode and skill export. Button handlers either flip the saved AIConfig flag and start or
 * stop the server through the plugin instance, or send JSON commands through CommandHandler.Handle
 * with the source "direct" and read the JSON reply. RefreshStatus reads the config, the plugin's
 * bound port, the watch observer and the current session again, then rewrites the labels. It runs
 * at construction, after each toggle, and every three seconds from a timer that is disposed with
 * the panel. AdminPanelCommand opens or closes the panel by its id.
 */
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.UI;
using RhinoElnerio.AI;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace RhinoElnerio.UI
{
    [Guid("25A60DF7-0F62-4533-AECF-CEB149DF9054")]
    public class AdminPanel : Panel
    {
        /// <summary>
        /// Returns the same Guid as the class attribute, so the two strings must stay identical or
        /// the command below targets a different panel id.
        /// </summary>
        public static Guid PanelId => new Guid("25A60DF7-0F62-4533-AECF-CEB149DF9054");

        private Label _mcpStatusLabel;
        private Label _watchStatusLabel;
        private Label _portLabel;
        private Label _sessionLabel;
        private Label _exportPathLabel;
        private Button _mcpToggleBtn;
        private Button _watchToggleBtn;
        private Button _exportSkillsBtn;
        private Button _exportToRepoBtn;
        private Label _exportToRepoHintLabel;
        private Button _chooseExportBtn;
        private System.Timers.Timer _refreshTimer;

        public AdminPanel()
        {
            MinimumSize = new Size(400, 780);
            InitializeUI();
            // Fills the labels at once instead of leaving the placeholder texts until the first
            // timer tick three seconds later.
            RefreshStatus();

            _refreshTimer = new System.Timers.Timer(3000);
            _refreshTimer.AutoReset = true;
            // Elapsed fires on a thread-pool thread, so the refresh is queued onto the UI thread
            // with AsyncInvoke; the null-conditional skips the tick if no Eto application instance
            // exists.
            _refreshTimer.Elapsed += (s, e) =>
                Eto.Forms.Application.Instance?.AsyncInvoke(() => RefreshStatus());
            _refreshTimer.Start();
        }

        private void InitializeUI()
        {
            Padding = 16;

            var titleLabel = new Label
            {
                Text = "Rhino Elnerio Admin",
                Font = new Font(SystemFont.Bold, 14),
                TextColor = Color.FromArgb(184, 149, 62, 255)
            };

            var mcpHeaderLabel = new Label
            {
                Text = "MCP Server",
                Font = new Font(SystemFont.Bold, 11)
            };

            // Placeholder texts here and on the other status labels are overwritten by
            // RefreshStatus.
            _mcpStatusLabel = new Label { Text = "Status: checking..." };
            _portLabel = new Label { Text = "Port: not bound", TextColor = Color.FromArgb(128,128,128,255) };

            _mcpToggleBtn = new Button { Text = "Enable MCP" };
            _mcpToggleBtn.Click += (s, e) => ToggleMcp();

            var mcpHintLabel = new Label
            {
                Text = "Connects to Claude Desktop / Claude Code / Codex via MCP protocol.",
                TextColor = Color.FromArgb(100,100,100,255),
                Font = new Font(SystemFont.Default, 10)
            };

            var watchHeaderLabel = new Label
            {
                Text = "Watch & Learn",
                Font = new Font(SystemFont.Bold, 11)
            };

            _watchStatusLabel = new Label { Text = "Status: inactive" };
            _sessionLabel = new Label { Text = "Last session: none", TextColor = Color.FromArgb(100,100,100,255),
                Font = new Font(SystemFont.Default, 10) };

            _watchToggleBtn = new Button { Text = "Start Watching" };
            _watchToggleBtn.Click += (s, e) => ToggleWatch();

            var watchHintLabel = new Label
            {
                Text = "Observes your modeling and lets Claude ask questions to learn techniques.\n" +
                       "Sessions auto-export on stop. Skills can be promoted to the repo.",
                TextColor = Color.FromArgb(100,100,100,255),
                Font = new Font(SystemFont.Default, 10)
            };

            var exportHeaderLabel = new Label
            {
                Text = "Export & Skills",
                Font = new Font(SystemFont.Bold, 11)
            };

            // Config is read once for the initial label; when no ExportPath is stored, the label
            // shows a default "RhinoElnerio/exports" folder under the ApplicationData folder.
            var config = AIConfig.Load();
            var defaultExportDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RhinoElnerio", "exports");
            var displayExportDir = !string.IsNullOrEmpty(config.ExportPath) ? config.ExportPath : defaultExportDir;

            _exportPathLabel = new Label
            {
                Text = $"Export folder: {displayExportDir}",
                TextColor = Color.FromArgb(100,100,100,255),
                Font = new Font(SystemFont.Default, 9)
            };

            _chooseExportBtn = new Button { Text = "Choose Export Folder" };
            _chooseExportBtn.Click += (s, e) => ChooseExportFolder();

            _exportSkillsBtn = new Button { Text = "Export Skills to Folder" };
            _exportSkillsBtn.Click += (s, e) => ExportSkills();

            _exportToRepoBtn = new Button { Text = "Export Skills & Techniques to Repo" };
            _exportToRepoBtn.Click += (s, e) => ExportToRepo();

            // Text is filled by RefreshExportToRepoButtonState according to the repo check.
            _exportToRepoHintLabel = new Label
            {
                TextColor = Color.FromArgb(100,100,100,255),
                Font = new Font(SystemFont.Default, 10)
            };

            var exportHintLabel = new Label
            {
                Text = "Sessions auto-save here on stop. Export to repo so other admins get them on git pull.",
                TextColor = Color.FromArgb(100,100,100,255),
                Font = new Font(SystemFont.Default, 10)
            };

            // One control per row, with fixed-height empty panels as spacers; the trailing null
            // row takes up leftover height so the controls stay packed at the top.
            var panel = new TableLayout
            {
                Spacing = new Size(0, 8),
                Rows =
                {
                    new TableRow(titleLabel),
                    new TableRow(new Panel { Height = 8 }),
                    new TableRow(mcpHeaderLabel),
                    new TableRow(_mcpStatusLabel),
                    new TableRow(_portLabel),
                    new TableRow(_mcpToggleBtn),
                    new TableRow(mcpHintLabel),
                    new TableRow(new Panel { Height = 12 }),
                    new TableRow(watchHeaderLabel),
                    new TableRow(_watchStatusLabel),
                    new TableRow(_sessionLabel),
                    new TableRow(_watchToggleBtn),
                    new TableRow(watchHintLabel),
                    new TableRow(new Panel { Height = 12 }),
                    new TableRow(exportHeaderLabel),
                    new TableRow(_exportPathLabel),
                    new TableRow(_chooseExportBtn),
                    new TableRow(_exportSkillsBtn),
                    new TableRow(_exportToRepoBtn),
                    new TableRow(_exportToRepoHintLabel),
                    new TableRow(exportHintLabel),
                    null
                }
            };

            Content = panel;
            // Must run after the button and hint label exist; the constructor's RefreshStatus runs
            // this check a second time right after.
            RefreshExportToRepoButtonState();
        }

        private void ToggleMcp()
        {
            // The branch follows the saved flag, not whether a port is bound: a server that is
            // enabled but not bound is disabled by a click.
            var config = AIConfig.Load();
            if (config.EnableMcpServer)
            {
                config.EnableMcpServer = false;
                // The flag is saved before the plugin call, so the stored setting changes even if
                // starting or stopping then throws.
                config.Save();
                RhinoElnerioPlugin.Instance.StopMcpServer();
            }
            else
            {
                config.EnableMcpServer = true;
                config.Save();
                RhinoElnerioPlugin.Instance.StartMcpServer();
            }
            RefreshStatus();
        }

        private void ToggleWatch()
        {
            var observer = WatchCommands.WatchObserver;
            // A missing observer counts as inactive, so the first click always sends
            // start_watch_mode.
            if (observer != null && observer.IsActive)
            {
                // The anonymous object serializes as {"command":"stop_watch_mode","params":{}};
                // the verbatim @params becomes the key "params". The reply is ignored and the
                // result shows only through the refresh that follows.
                CommandHandler.Handle(JsonConvert.SerializeObject(new
                {
                    command = "stop_watch_mode",
                    @params = new { }
                }), "direct");
            }
            else
            {
                CommandHandler.Handle(JsonConvert.SerializeObject(new
                {
                    command = "start_watch_mode",
                    @params = new { }
                }), "direct");
            }
            RefreshStatus();
        }

        private void ChooseExportFolder()
        {
            var dialog = new SelectFolderDialog { Title = "Choose Export Folder" };
            var config = AIConfig.Load();
            // The dialog is preselected only when a stored path still exists on disk; otherwise it
            // opens at its default.
            if (!string.IsNullOrEmpty(config.ExportPath) &&
                System.IO.Directory.Exists(config.ExportPath))
                dialog.Directory = config.ExportPath;

            // Cancelling leaves both the stored path and the label untouched.
            if (dialog.ShowDialog(this) == DialogResult.Ok)
            {
                config.ExportPath = dialog.Directory;
                config.Save();
                _exportPathLabel.Text = $"Export folder: {dialog.Directory}";
                RhinoApp.WriteLine($"[Rhino Elnerio] Export folder set to: {dialog.Directory}");
            }
        }

        private void ExportSkills()
        {
            try
            {
                var response = CommandHandler.Handle(JsonConvert.SerializeObject(new
                {
                    command = "export_skills",
                    @params = new { }
                }), "direct");
                var reply = JObject.Parse(response);
                var result = reply["result"];
                // Only an explicit false counts as failure; a reply with no "success" key falls
                // through and is treated as success, and the error text is taken from the
                // top-level "message", not from "result".
                if (reply["success"]?.Value<bool>() == false)
                {
                    MessageBox.Show(this, $"Export failed: {reply["message"]}", "Export Skills", MessageBoxType.Error);
                    return;
                }
                // Falls back to a fixed text when "result" or its "message" is absent.
                var message = result?["message"]?.ToString() ?? "Export complete.";
                MessageBox.Show(this, message, "Export Skills", MessageBoxType.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Export failed: {ex.Message}", "Error", MessageBoxType.Error);
            }
        }

        private void ExportToRepo()
        {
            try
            {
                // Re-checks the state set by RefreshExportToRepoButtonState, so the export runs
                // only when the last check found the repo available and writable.
                if (!_exportToRepoBtn.Visible || !_exportToRepoBtn.Enabled)
                {
                    MessageBox.Show(this, "Repo export is unavailable from this installation.", "Export to Repo",
                        MessageBoxType.Information);
                    return;
                }

                var confirm = MessageBox.Show(this,
                    "This will overwrite existing skill/technique files with the same names in the repo. Continue?",
                    "Confirm Export", MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default);
                if (confirm != DialogResult.Yes) return;

                var response = CommandHandler.Handle(JsonConvert.SerializeObject(new
                {
                    command = "export_to_repo",
                    @params = new { }
                }), "direct");
                var result = JObject.Parse(response)["result"];
                // Unlike ExportSkills, failure here is detected by an "error" key inside "result",
                // not by a top-level "success" flag.
                if (result?["error"] != null)
                {
                    MessageBox.Show(this, result["error"].ToString(), "Export to Repo", MessageBoxType.Error);
                    return;
                }
                var message = result?["message"]?.ToString() ?? "Export complete.";
                MessageBox.Show(this, message, "Export to Repo", MessageBoxType.Information);
                // Checks the repo again after a successful export so the button reflects the
                // current state.
                RefreshExportToRepoButtonState();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Export failed: {ex.Message}", "Error", MessageBoxType.Error);
            }
        }

        private void RefreshExportToRepoButtonState()
        {
            try
            {
                // The same export_to_repo command with check_only set asks only about
                // availability; since RefreshStatus calls this method, the query is sent every
                // three seconds.
                var response = CommandHandler.Handle(JsonConvert.SerializeObject(new
                {
                    command = "export_to_repo",
                    @params = new { check_only = true }
                }), "direct");
                var result = JObject.Parse(response)["result"];
                // Comparing the text ignoring case accepts both a JSON true, whose ToString gives
                // "True", and the string "true"; a missing key reads as false.
                bool available = string.Equals(
                    result?["available"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
                bool writable = string.Equals(
                    result?["writable"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase);

                // Three outcomes: not available hides the button, available but not writable shows
                // it disabled, and both show it enabled.
                if (!available)
                {
                    _exportToRepoBtn.Visible = false;
                    _exportToRepoBtn.Enabled = false;
                    _exportToRepoHintLabel.Text = "Repo export unavailable on this installation.";
                    return;
                }

                if (!writable)
                {
                    _exportToRepoBtn.Visible = true;
                    _exportToRepoBtn.Enabled = false;
                    _exportToRepoHintLabel.Text = "Repo found but not writable by this user.";
                    return;
                }

                _exportToRepoBtn.Visible = true;
                _exportToRepoBtn.Enabled = true;
                _exportToRepoHintLabel.Text = "Overwrites matching skill/technique files in the repo.";
            }
            catch
            {
                _exportToRepoBtn.Visible = false;
                _exportToRepoBtn.Enabled = false;
                _exportToRepoHintLabel.Text = "Repo export status unavailable.";
            }
        }

        private void RefreshStatus()
        {
            try
            {
                var enabled = AIConfig.Load().EnableMcpServer;
                var port = RhinoElnerioPlugin.Instance.ActiveMcpPort;
                var listening = port != null;
                // Running needs both the saved flag and a bound port; for example, enabled with a
                // null port gives "enabled (not bound)" in yellow. A bound port with the flag off
                // still shows "disabled", while the port label shows the port.
                var running = enabled && listening;
                _mcpStatusLabel.Text = running
                    ? "Status: RUNNING"
                    : (enabled ? "Status: enabled (not bound)" : "Status: disabled");
                _mcpStatusLabel.TextColor = running
                    ? Color.FromArgb(74, 222, 128, 255)
                    : (enabled ? Color.FromArgb(234, 179, 8, 255) : Color.FromArgb(128, 128, 128, 255));
                _mcpToggleBtn.Text = enabled ? "Disable MCP" : "Enable MCP";

                _portLabel.Text = port != null ? $"Port: {port} (localhost)" : "Port: not bound";

                var observer = WatchCommands.WatchObserver;
                var watching = observer != null && observer.IsActive;
                // PendingCount is read only while watching, since the observer may be null
                // otherwise.
                var pending = watching ? observer.PendingCount : 0;
                _watchStatusLabel.Text = watching
                    ? $"Status: WATCHING ({pending} pending)"
                    : "Status: inactive";
                _watchStatusLabel.TextColor = watching
                    ? Color.FromArgb(234, 179, 8, 255)
                    : Color.FromArgb(128, 128, 128, 255);
                _watchToggleBtn.Text = watching ? "Stop Watching" : "Start Watching";

                var session = WatchCommands.CurrentSession;
                if (session != null && session.IsActive)
                {
                    _sessionLabel.Text = $"Recording: {session.SessionId}";
                }
                else
                {
                    // With no active session, the label shows the newest saved session file; if
                    // the folder does not exist, the label keeps its previous text.
                    var exportDir = WatchCommands.GetExportDir("sessions");
                    if (System.IO.Directory.Exists(exportDir))
                    {
                        // "Newest" here means the full path that sorts last as a string, not the
                        // latest file time, so it matches recency only when file names sort by
                        // time.
                        var lastFile = System.IO.Directory.GetFiles(exportDir, "*.json")
                            .OrderByDescending(f => f)
                            .FirstOrDefault();
                        _sessionLabel.Text = lastFile != null
                            ? $"Last: {System.IO.Path.GetFileNameWithoutExtension(lastFile)}"
                            : "Last session: none";
                    }
                }

                // Reached only if every step above succeeded; the empty catch leaves any remaining
                // labels and the repo button at their earlier values.
                RefreshExportToRepoButtonState();
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stops further timer ticks; refreshes already queued with AsyncInvoke are not
                // cancelled here.
                _refreshTimer?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Hidden style keeps the command out of autocomplete, though it can still be run by typing its
    /// name.
    /// </summary>
    [Rhino.Commands.CommandStyle(Rhino.Commands.Style.Hidden)]
    public class AdminPanelCommand : Rhino.Commands.Command
    {
        public override string EnglishName => "ElnerioAdmin";

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            RhinoApp.WriteLine("[Rhino Elnerio] ElnerioAdmin is a legacy fallback command. Use Elnerio for primary workflow.");
            var panelId = AdminPanel.PanelId;
            var isVisible = Rhino.UI.Panels.IsPanelVisible(panelId);

            // Works as a toggle: a visible panel is closed, otherwise it is registered if needed
            // and opened.
            if (isVisible)
            {
                Rhino.UI.Panels.ClosePanel(panelId);
                return Rhino.Commands.Result.Success;
            }
            else
            {
                try
                {
                    RhinoElnerioPlugin.Instance?.EnsureAdminPanelRegistered();
                    Rhino.UI.Panels.OpenPanel(panelId);
                    return Rhino.Commands.Result.Success;
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"[Rhino Elnerio] Failed to open legacy admin panel: {ex.Message}");
                    return Rhino.Commands.Result.Failure;
                }
            }
        }
    }
}
