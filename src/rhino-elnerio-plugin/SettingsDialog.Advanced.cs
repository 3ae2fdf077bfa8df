/*
 * Builds the telemetry and security rows of the settings dialog and runs its advanced controls:
 * the MCP server and watch-mode toggles, status refresh, export folder and skill export, log
 * folder access, CLI installers and desktop-client config checks. The MCP and watch toggles write
 * changes to a freshly loaded AIConfig and mirror them into the dialog's Config. They send
 * commands through CommandHandler.Handle with the source "direct". Most handlers end by calling
 * RefreshAdvancedStatus, which re-reads saved config and plugin state to reset the MCP, watch,
 * session and export controls, and runs a check-only repo export to set the repo button. The
 * installers write a batch script to the temp folder and run it in a visible console.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;
using RhinoElnerio.AI;

namespace RhinoElnerio.UI
{
	/// <summary>
	/// Dialog that shows a toggleable list of tool categories, MCP server controls,
	/// watch mode controls, and session export.
	/// </summary>
	public partial class SettingsDialog : Eto.Forms.Form
	{
		/// <summary>
		/// Populates the list rows with a category-header label on top of
		/// the checkbox widget. Each category gets a bold caption row then a
		/// (single full-width) checkbox row.
		/// </summary>
		private void AddTelemetryRows(System.Collections.Generic.List<Eto.Forms.TableRow> rows)
		{
			// The checkbox starts from the stored opt-in value. Its handler below never writes
			// TelemetryOptIn itself.
			_telemetryOptInCheck = new Eto.Forms.CheckBox { Text = "Donate redacted usage telemetry (opt-in)" };
			_telemetryOptInCheck.Checked = Config.TelemetryOptIn;
			_telemetryOptInCheck.CheckedChanged += (s, e) =>
			{
				// Checked is a nullable bool, so only an explicit true records consent. Unchecking
				// leaves the consent flags as they were.
				if (_telemetryOptInCheck.Checked == true)
				{
					Config.TelemetryConsentShown = true;
					Config.TelemetryConsentVersion = 2;
				}
				UpdateTelemetryStateLabel();
			};

			// Status / last-sync hint below the checkbox.
			_telemetryStateLabel = new Eto.Forms.Label { Wrap = Eto.Forms.WrapMode.Word };
			_telemetryLastSyncLabel = new Eto.Forms.Label
			{
				TextColor = Eto.Drawing.Colors.Gray,
				Wrap = Eto.Forms.WrapMode.Word,
			};
			// UpdateTelemetryStateLabel dereferences _telemetryStateLabel without a null check, so
			// this call must come after the label is created above.
			UpdateTelemetryStateLabel();
			// The sync hint is set only while the rows are built. RefreshAdvancedStatus does not
			// touch it.
			_telemetryLastSyncLabel.Text = FormatLastSyncLabel(Config.TelemetryLastSyncUtc);

			rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(new Eto.Forms.Label
			{
				Text = "Telemetry",
				Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Bold, 10f)
			})));

			// A single full-width row per checkbox.
			rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(_telemetryOptInCheck)));
			rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(_telemetryStateLabel)));
			rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(_telemetryLastSyncLabel)));
			rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(new Eto.Forms.Label
			{
				Text = "Includes redacted conversation text, tool outcomes, errors, and usage statistics. Automated redaction cannot guarantee removal of every identifying detail in ordinary prose.",
				TextColor = Eto.Drawing.Colors.Gray,
				Wrap = Eto.Forms.WrapMode.Word
			})));

			// Surface the last sync failure (if any) so users can
			// diagnose proxy/network issues without opening logs.
			var lastError = TelemetryClient.LastSendError;
			// The error row is added only if an error exists when the dialog is built. Later
			// failures do not add it.
			if (!string.IsNullOrWhiteSpace(lastError))
			{
				// With no timestamp, when is empty and the text reads "Last send error: <message>"
				// with no parenthesised time.
				string when = TelemetryClient.LastSendErrorUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "";
				rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(new Eto.Forms.Label
				{
					Text = "Last send error" + (when.Length > 0 ? $" ({when})" : "") + ": " + lastError,
					TextColor = Eto.Drawing.Colors.Firebrick,
					Wrap = Eto.Forms.WrapMode.Word
				})));
			}

			// Security header
			rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(new Eto.Forms.Label
			{
				Text = "Security",
				Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Bold, 10f)
			})));

			_scriptExecutionCheck = new Eto.Forms.CheckBox { Text = "Allow script execution (advanced)" };
			// The checkbox only shows the stored value here. Nothing in this method writes a
			// change back to Config.
			_scriptExecutionCheck.Checked = Config.ScriptExecutionEnabled;
			rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(_scriptExecutionCheck)));
			rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(new Eto.Forms.Label
			{
				Text = "Includes: execute_python, execute_csharp,\nrun_command.",
				TextColor = Eto.Drawing.Colors.Gray,
				Wrap = Eto.Forms.WrapMode.Word
			})));
			rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(new Eto.Forms.Label
			{
				Text = "When unchecked, Elnerio uses named tools only.\nNo arbitrary code execution.",
				TextColor = Eto.Drawing.Colors.Gray,
				Wrap = Eto.Forms.WrapMode.Word
			})));
		}

		private void UpdateTelemetryStateLabel()
		{
			// A missing checkbox or a null Checked value counts as opted out.
			bool optedIn = _telemetryOptInCheck?.Checked == true;
			_telemetryStateLabel.Text = optedIn
				? "Status: enabled (redacted, pseudonymous traces can be donated)"
				: "Status: disabled (no telemetry is sent)";
			_telemetryStateLabel.TextColor = optedIn
				? Eto.Drawing.Colors.Green
				: Eto.Drawing.Colors.Gray;
		}

		private static string FormatLastSyncLabel(string lastSyncUtc)
		{
			// A null or unparsable string makes TryParse fail, giving "none". An Unspecified-kind
			// result is treated as UTC by ToLocalTime. A string with a Z suffix parses to local
			// time already, so the conversion changes nothing.
			if (DateTime.TryParse(lastSyncUtc, out var dt))
			{
				return $"Last successful sync: {dt.ToLocalTime():yyyy-MM-dd HH:mm:ss}";
			}
			return "Last successful sync: none";
		}

		private static string CompactPathForLabel(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
				return "";

			const int maxChars = 50;
			// Paths of 50 characters or fewer are shown whole.
			if (path.Length <= maxChars)
				return path;

			// Keep both ends visible for easier disambiguation of Syncing/Cloud paths.
			return path.Substring(0, 22) + " ... " + path.Substring(path.Length - 22);
		}

		/// <summary>
		/// Declared async void and called without awaiting, so callers get no result. Every
		/// exception, including timeouts, is swallowed by the catch below.
		/// </summary>
		private static async void CollectEmailAsync(string email, string authToken, string proxyUrl)
		{
			try
			{
				string baseUrl = (proxyUrl ?? "").Trim();
				// A proxy URL ending in /chat, such as .../api/chat, gives the endpoint
				// .../api/collect-email. Any other non-blank URL is used as the base unchanged.
				if (baseUrl.EndsWith("/chat", StringComparison.OrdinalIgnoreCase))
				{
					baseUrl = baseUrl.Substring(0, baseUrl.Length - "/chat".Length);
				}
				else if (string.IsNullOrWhiteSpace(baseUrl))
				{
					// Trim turns a whitespace-only URL into an empty string, so it also falls
					// through to this default.
					baseUrl = "https://service-proxy.example/v1";
				}

				string endpoint = baseUrl.TrimEnd('/') + "/collect-email";
				string json = JsonConvert.SerializeObject(new { email, authToken = authToken ?? "" });
				// The 10-second timeout bounds the request. The response status is never
				// inspected.
				using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
				var content = new StringContent(json, Encoding.UTF8, "application/json");
				await http.PostAsync(endpoint, content).ConfigureAwait(false);
			}
			catch { /* non-critical, fire-and-forget */ }
		}

		private void ToggleMcp()
		{
			try
			{
				// State is read from freshly loaded storage rather than from the dialog's Config,
				// and both are updated below so they agree.
				var cfg = AIConfig.Load();
				var plugin = RhinoElnerioPlugin.Instance;
				// Running requires both the plugin's running flag and a bound port. A null plugin
				// counts as not running.
				bool currentlyRunning = plugin?.IsMcpServerRunning == true && plugin.ActiveMcpPort.HasValue;

				if (currentlyRunning)
				{
					// Also stop watch mode if active
					var observer = WatchCommands.WatchObserver;
					// Watch mode is stopped before MCP goes down, because RefreshAdvancedStatus
					// treats watching as unavailable without MCP.
					if (observer != null && observer.IsActive)
					{
						var wmPayload = JsonConvert.SerializeObject(new { command = "stop_watch_mode", @params = new { } });
						CommandHandler.Handle(wmPayload, "direct");
					}

					// The off state is saved before the server stops, so a failure in
					// StopMcpServer still leaves MCP disabled in config.
					cfg.EnableMcpServer = false;
					cfg.McpMode = "off";
					cfg.Save();
					Config.EnableMcpServer = false;
					Config.McpMode = "off";

					plugin?.StopMcpServer();
				}
				else
				{
					cfg.EnableMcpServer = true;
					cfg.McpMode = AccessModeDesktop;
					cfg.Save();
					Config.EnableMcpServer = true;
					Config.McpMode = AccessModeDesktop;

					// Success is judged only by whether a port was bound afterwards. With no port,
					// or no plugin, the config is rolled back to off and saved again.
					plugin?.StartMcpServer();
					if (plugin == null || !plugin.ActiveMcpPort.HasValue)
					{
						cfg.EnableMcpServer = false;
						cfg.McpMode = "off";
						cfg.Save();
						Config.EnableMcpServer = false;
						Config.McpMode = "off";
						Eto.Forms.MessageBox.Show(this,
							"MCP could not start. Ports 9876-9887 are unavailable.",
							"MCP Server",
							Eto.Forms.MessageBoxType.Information);
					}
				}
			}
			catch (Exception ex)
			{
				Eto.Forms.MessageBox.Show(this, "MCP toggle failed: " + ex.Message, "Error", Eto.Forms.MessageBoxType.Error);
			}
			finally
			{
				// Runs after success, failure and the error message box alike, so the labels
				// always reflect the saved state.
				RefreshAdvancedStatus();
			}
		}

		private void RefreshAdvancedStatus()
		{
			try
			{
				var cfg = AIConfig.Load();

				// MCP status
				bool mcpEnabled = cfg.EnableMcpServer;
				var mcpPort = RhinoElnerioPlugin.Instance?.ActiveMcpPort;
				// Produces three label states: running with a port (green), enabled but unbound
				// (orange), and off (gray).
				bool mcpRunning = mcpEnabled && mcpPort.HasValue;

				bool watchModeVisible = cfg.WatchModeEnabled;

				if (_mcpStatusLabel != null)
				{
					if (mcpRunning)
					{
						_mcpStatusLabel.Text = $"Status: ON (localhost:{mcpPort.Value})";
						_mcpStatusLabel.TextColor = Eto.Drawing.Colors.Green;
					}
					else if (mcpEnabled)
					{
						_mcpStatusLabel.Text = "Status: ON (not bound)";
						_mcpStatusLabel.TextColor = Eto.Drawing.Colors.Orange;
					}
					else
					{
						_mcpStatusLabel.Text = "Status: OFF";
						_mcpStatusLabel.TextColor = Eto.Drawing.Colors.Gray;
					}
				}
				if (_mcpToggleBtn != null)
				{
					// The button text follows the saved enabled flag, not whether a port is bound.
					_mcpToggleBtn.Text = mcpEnabled ? "MCP Off" : "MCP On";
				}

				// Watch mode status
				var observer = WatchCommands.WatchObserver;
				bool watchActive = observer != null && observer.IsActive;

				// Precedence: hidden controls win over MCP being off, and only when MCP is running
				// does the actual watching state show.
				if (!watchModeVisible)
				{
					// The watch, session and export controls are used without null checks. Any
					// exception from them lands in the catch at the end and is only written to the
					// Rhino command line.
					_watchStatusLabel.Text = "Status: hidden (watch controls disabled)";
					_watchStatusLabel.TextColor = Eto.Drawing.Colors.Gray;
					_watchToggleBtn.Text = "Enable Watch Controls";
					_watchToggleBtn.Enabled = true;
				}
				else if (!mcpRunning)
				{
					_watchStatusLabel.Text = "Status: unavailable (MCP is off)";
					_watchStatusLabel.TextColor = Eto.Drawing.Colors.Gray;
					_watchToggleBtn.Text = "Start MCP First";
					_watchToggleBtn.Enabled = false;
				}
				else
				{
					// PendingCount is read only when an observer exists and is active.
					int pendingCount = watchActive ? observer.PendingCount : 0;
					_watchStatusLabel.Text = watchActive
						? $"Status: WATCHING ({pendingCount} pending)"
						: "Status: inactive";
					_watchStatusLabel.TextColor = watchActive
						? Eto.Drawing.Colors.Orange
						: Eto.Drawing.Colors.Gray;
					_watchToggleBtn.Text = watchActive ? "Stop Watching" : "Start Watching";
					_watchToggleBtn.Enabled = true;
				}

				// Session status
				var session = WatchCommands.CurrentSession;
				if (session != null && session.IsActive)
				{
					_sessionLabel.Text = $"Recording: {session.SessionId}";
				}
				else
				{
					string exportDir = WatchCommands.GetExportDir("sessions");
					// Picks the file name that sorts last by string comparison, not by write time
					// as GetLatestFile does. A missing folder gives "Last session: none".
					string lastSession = Directory.Exists(exportDir)
						? Directory.GetFiles(exportDir, "*.json")
							.OrderByDescending(f => f)
							.FirstOrDefault()
						: null;
					_sessionLabel.Text = lastSession != null
						? $"Last: {Path.GetFileNameWithoutExtension(lastSession)}"
						: "Last session: none";
				}

				// Export path
				string defaultExportDir = Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
					"RhinoElnerio", "exports");
				// An empty ExportPath falls back to the RhinoElnerio\exports folder under the
				// roaming AppData folder.
				string configuredExportPath = !string.IsNullOrEmpty(cfg.ExportPath) ? cfg.ExportPath : defaultExportDir;
				// The label gets the compacted form, and the tooltip keeps the full path.
				_exportPathLabel.Text = "Export folder:\n" + CompactPathForLabel(configuredExportPath);
				_exportPathLabel.ToolTip = configuredExportPath;

				RefreshExportToRepoButtonState();
			}
			catch (Exception ex)
			{
				RhinoApp.WriteLine("[Rhino Elnerio] Advanced status refresh failed: " + ex.Message);
			}
		}

		/// <summary>
		/// Runs export_to_repo as a dry run to determine whether the repo is available on this
		/// machine and whether it is writable. Updates the button's Visible/Enabled state
		/// and the hint label inline.
		/// </summary>
		private void RefreshExportToRepoButtonState()
		{
			// Returns quietly if the repo controls were never built.
			if (_exportToRepoBtn == null || _exportToRepoHintLabel == null) return;

			try
			{
				// The check_only flag asks export_to_repo for availability only, without
				// exporting.
				var payload = JsonConvert.SerializeObject(new { command = "export_to_repo", @params = new { check_only = true } });
				var raw = CommandHandler.Handle(payload, "direct");
				var obj = JObject.Parse(raw);
				var result = obj["result"];
				// Compares the string form with "true" ignoring case, so a JSON boolean (rendered
				// "True") and the string "true" both match. Missing fields count as false.
				bool available = string.Equals(result?["available"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase);
				bool writable = string.Equals(result?["writable"]?.ToString(), "true", StringComparison.OrdinalIgnoreCase);

				// Three outcomes: unavailable hides the button, found but read-only shows it
				// disabled, and writable shows it enabled.
				if (!available)
				{
					_exportToRepoBtn.Visible = false;
					_exportToRepoBtn.Enabled = false;
					_exportToRepoHintLabel.Text = "Repo export unavailable on this installation.";
				}
				else if (!writable)
				{
					_exportToRepoBtn.Visible = true;
					_exportToRepoBtn.Enabled = false;
					_exportToRepoHintLabel.Text = "Repo found but not writable by this user.";
				}
				else
				{
					_exportToRepoBtn.Visible = true;
					_exportToRepoBtn.Enabled = true;
					_exportToRepoHintLabel.Text = "Overwrites matching skill/technique files in the repo.";
				}
			}
			catch
			{
				// Any failure, including a response that is not JSON, hides the button as if the
				// repo were unavailable.
				_exportToRepoBtn.Visible = false;
				_exportToRepoBtn.Enabled = false;
				_exportToRepoHintLabel.Text = "Repo export status unavailable.";
			}
		}

		private void ToggleWatch()
		{
			try
			{
				var cfg = AIConfig.Load();
				// When watch controls are hidden, the click first enables them and persists that.
				// It then carries on in the same click, so with MCP running, watching starts at
				// once.
				if (!cfg.WatchModeEnabled)
				{
					cfg.WatchModeEnabled = true;
					cfg.Save();
					Config.WatchModeEnabled = true;
					if (_watchModeEnabledCheck != null)
					{
						_watchModeEnabledCheck.Checked = true;
					}
				}

				var port = RhinoElnerioPlugin.Instance?.ActiveMcpPort;
				bool mcpRunning = cfg.EnableMcpServer && port.HasValue;
				var observer = WatchCommands.WatchObserver;
				bool watching = observer != null && observer.IsActive;

				// Stopping is still allowed while MCP is off, so an active watch can always be
				// ended.
				if (!mcpRunning && !watching)
				{
					Eto.Forms.MessageBox.Show(this,
						"Start MCP first, then enable watch mode.",
						"Watch Mode",
						Eto.Forms.MessageBoxType.Information);
					return;
				}

				string cmd = watching ? "stop_watch_mode" : "start_watch_mode";
				var payload = JsonConvert.SerializeObject(new { command = cmd, @params = new { } });
				// The command's response is ignored. The refresh reads the observer's state
				// instead.
				CommandHandler.Handle(payload, "direct");
				RefreshAdvancedStatus();
			}
			catch (Exception ex)
			{
				Eto.Forms.MessageBox.Show(this, "Watch toggle failed: " + ex.Message, "Error", Eto.Forms.MessageBoxType.Error);
			}
		}

		private void ChooseExportFolder()
		{
			var dialog = new Eto.Forms.SelectFolderDialog
			{
				Title = "Choose Export Folder"
			};

			// Try to start in current configured path
			var cfg = AIConfig.Load();
			// The dialog starts in the configured folder only if it still exists.
			if (!string.IsNullOrEmpty(cfg.ExportPath) && Directory.Exists(cfg.ExportPath))
			{
				dialog.Directory = cfg.ExportPath;
			}

			if (dialog.ShowDialog(this) == Eto.Forms.DialogResult.Ok)
			{
				// Only the loaded AIConfig is updated and saved. RefreshAdvancedStatus reloads it,
				// so the label shows the new path.
				cfg.ExportPath = dialog.Directory;
				cfg.Save();
				RefreshAdvancedStatus();
			}
		}

		private void ExportSkills()
		{
			try
			{
				var payload = JsonConvert.SerializeObject(new { command = "export_skills", @params = new { } });
				var raw = CommandHandler.Handle(payload, "direct");
				var obj = JObject.Parse(raw);
				// Only an explicit success of false counts as failure, so a missing flag goes on
				// to the success message. A non-boolean value throws into the catch.
				if (obj["success"]?.Value<bool>() == false)
				{
					Eto.Forms.MessageBox.Show(this, "Export failed: " + obj["message"], "Export Skills", Eto.Forms.MessageBoxType.Error);
					return;
				}
				// Falls back to "Export complete." when the result carries no message.
				string message = obj["result"]?["message"]?.ToString() ?? "Export complete.";

				Eto.Forms.MessageBox.Show(this, message, "Export Skills", Eto.Forms.MessageBoxType.Information);
				RefreshAdvancedStatus();
			}
			catch (Exception ex)
			{
				Eto.Forms.MessageBox.Show(this, "Export failed: " + ex.Message, "Error", Eto.Forms.MessageBoxType.Error);
			}
		}

		private static string GetElnerioLogRoot()
		{
			var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			return Path.Combine(appData, "RhinoElnerio");
		}

		private static string GetSessionLogDirectory()
		{
			return Path.Combine(GetElnerioLogRoot(), "sessions");
		}

		private static string GetLatestFile(string directory, string pattern)
		{
			try
			{
				if (!Directory.Exists(directory))
					return null;
				// Chooses the newest file by last write time. A missing folder or any IO error
				// gives null instead of an exception.
				return Directory.GetFiles(directory, pattern)
					.OrderByDescending(path => File.GetLastWriteTimeUtc(path))
					.FirstOrDefault();
			}
			catch
			{
				return null;
			}
		}

		private static List<string> GetKnownLogFiles()
		{
			var files = new List<string>();
			var root = GetElnerioLogRoot();
			// Only log files that exist are listed, in this fixed order, followed by the newest
			// session .jsonl and the newest exported .json.
			foreach (var file in new[] { "startup.log", "webview_debug.log", "plan_debug.log" })
			{
				string path = Path.Combine(root, file);
				if (File.Exists(path))
					files.Add(path);
			}

			string latestSession = GetLatestFile(GetSessionLogDirectory(), "*.jsonl");
			if (!string.IsNullOrWhiteSpace(latestSession))
				files.Add(latestSession);

			try
			{
				// A failure while resolving the export folder only leaves out the work-map file.
				string exportSessionDir = WatchCommands.GetExportDir("sessions");
				string latestWorkMap = GetLatestFile(exportSessionDir, "*.json");
				if (!string.IsNullOrWhiteSpace(latestWorkMap))
					files.Add(latestWorkMap);
			}
			catch { }

			return files;
		}

		private static void OpenPathInExplorer(string path, bool selectFile)
		{
			// Resolution order: select an existing file in Explorer, open an existing folder, open
			// an existing file with its associated program, otherwise throw.
			string normalized = (path ?? "").Trim();
			if (string.IsNullOrWhiteSpace(normalized))
				throw new InvalidOperationException("Path is empty.");

			if (selectFile && File.Exists(normalized))
			{
				// The quotes keep paths with spaces intact in the /select argument.
				string args = "/select,\"" + normalized + "\"";
				Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = args, UseShellExecute = true });
				return;
			}

			if (Directory.Exists(normalized))
			{
				Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + normalized + "\"", UseShellExecute = true });
				return;
			}

			// Reached for files when selectFile is false, so the file opens in its default program
			// instead of being selected.
			if (File.Exists(normalized))
			{
				Process.Start(new ProcessStartInfo { FileName = normalized, UseShellExecute = true });
				return;
			}

			throw new InvalidOperationException("Path not found: " + normalized);
		}

		private void OpenElnerioLogFolder()
		{
			try
			{
				var path = GetElnerioLogRoot();
				// Creating the folder first means Explorer always has something to open, even
				// before any log has been written.
				if (!Directory.Exists(path))
					Directory.CreateDirectory(path);
				OpenPathInExplorer(path, false);
			}
			catch (Exception ex)
			{
				Eto.Forms.MessageBox.Show(this, "Could not open logs folder:\n" + ex.Message, "Diagnostics", Eto.Forms.MessageBoxType.Error);
			}
		}

		private void InstallClaudeCodeCli()
		{
			// Install via npm. Node.js LTS ships npm; if Node is missing, surface a clear
			// message rather than silently failing. The install runs in a visible cmd window
			// so the user can see npm progress.
			const string cmd = @"@echo off
echo === Rhino Elnerio: Install Claude Code CLI ===
echo.
where node >nul 2>nul
if %ERRORLEVEL%==0 goto npm_install
echo Node.js not found on PATH.
where winget >nul 2>nul
if %ERRORLEVEL%==0 goto winget_install
echo winget is not available on this machine.
echo Opening https://nodejs.org so you can install Node.js manually,
echo then click 'Install Claude Code CLI' again.
start https://nodejs.org/en/download
goto end
:winget_install
echo Installing Node.js LTS via winget (user scope)...
winget install --id OpenJS.NodeJS.LTS -e --scope user --accept-source-agreements --accept-package-agreements
if %ERRORLEVEL% NEQ 0 (
  echo winget install failed. Please install Node.js manually from https://nodejs.org
  start https://nodejs.org/en/download
  goto end
)
echo.
echo Refreshing PATH...
for /f ""usebackq tokens=2,*"" %%A in (`reg query ""HKCU\Environment"" /v PATH 2^>nul`) do set ""UserPath=%%B""
set ""PATH=%PATH%;%UserPath%""
where node >nul 2>nul
if %ERRORLEVEL% NEQ 0 (
  echo Node.js installed but not yet visible in this shell.
  echo Please close this window, reopen Settings, and click Install again.
  goto end
)
:npm_install
echo.
echo Installing @anthropic-ai/claude-code globally...
call npm install -g @anthropic-ai/claude-code
if %ERRORLEVEL% NEQ 0 (
  echo npm install failed. See errors above.
  goto end
)
echo.
echo === Install complete ===
echo Next: use your CLI configuration program to manage account settings.
:end
";
			try
			{
				// A GUID in "N" format makes each script name unique, so repeated clicks don't
				// overwrite a running script. The doubled quotes in the verbatim string become
				// single quotes in the script. /K keeps the console open after the script finishes
				// so its output stays readable.
				string tmp = Path.Combine(Path.GetTempPath(), "rhinoaurox_install_claude_" + Guid.NewGuid().ToString("N") + ".cmd");
				// ASCII encoding keeps a byte-order mark out of the file, since cmd.exe would try
				// to execute one as part of the first line.
				File.WriteAllText(tmp, cmd, Encoding.ASCII);
				Process.Start(new ProcessStartInfo
				{
					FileName = "cmd.exe",
					Arguments = "/K \"" + tmp + "\"",
					UseShellExecute = true,
					WindowStyle = ProcessWindowStyle.Normal
				});
			}
			catch (Exception ex)
			{
				Eto.Forms.MessageBox.Show(this,
					"Could not launch installer: " + ex.Message +
					"\n\nManual steps:" +
					"\n  1. Install Node.js from https://nodejs.org" +
					"\n  2. Open a new command prompt" +
					"\n  3. Run: npm install -g @anthropic-ai/claude-code",
					"Install Claude Code CLI",
					Eto.Forms.MessageBoxType.Error);
			}
		}

		private void InstallCodexCli()
		{
			// Unlike the other installer, this script checks only for npm and offers no winget
			// fallback.
			const string cmd = @"@echo off
echo === Rhino Elnerio: Install Codex CLI ===
echo.
where npm >nul 2>nul
if %ERRORLEVEL%==0 goto npm_install
echo npm not found on PATH.
echo Install Node.js from https://nodejs.org and run this again.
start https://nodejs.org/en/download
goto end
:npm_install
echo Installing @openai/codex globally...
call npm i -g @openai/codex
if %ERRORLEVEL% NEQ 0 (
  echo npm install failed. See errors above.
  goto end
)
echo.
echo === Install complete ===
echo Next: save Settings with Access Mode: Local CLI, provider: Local Codex.
:end
";
			try
			{
				string tmp = Path.Combine(Path.GetTempPath(), "rhinoaurox_install_codex_" + Guid.NewGuid().ToString("N") + ".cmd");
				File.WriteAllText(tmp, cmd, Encoding.ASCII);
				Process.Start(new ProcessStartInfo
				{
					FileName = "cmd.exe",
					Arguments = "/K \"" + tmp + "\"",
					UseShellExecute = true,
					WindowStyle = ProcessWindowStyle.Normal
				});
			}
			catch (Exception ex)
			{
				Eto.Forms.MessageBox.Show(this,
					"Could not launch installer: " + ex.Message +
					"\n\nManual steps:" +
					"\n  1. Install Node.js from https://nodejs.org" +
					"\n  2. Open a new command prompt" +
					"\n  3. Run: npm i -g @openai/codex",
					"Install Codex CLI",
					Eto.Forms.MessageBoxType.Error);
			}
		}

		private static string ResolveCliCommandPath(string cliName)
		{
			// Matching ignores case. Any other name returns null.
			if (string.Equals(cliName, "codex", StringComparison.OrdinalIgnoreCase))
				return ResolveCodexCommandPath();
			if (string.Equals(cliName, "claude", StringComparison.OrdinalIgnoreCase))
				return ResolveClaudeCommandPath();
			return null;
		}

		private void ConfigureClaudeDesktop()
		{
			// Delegates to the shared static routine, passing this dialog as the owner.
			ConfigureClaudeDesktopFor(this);
		}

		/// <summary>
		/// Returns true when none of the Claude Desktop config files reports a stale reason.
		/// </summary>
		internal static bool IsClaudeDesktopAlreadyConfigured()
		{
			// A failure reading any config also makes the list non-empty, so this then returns
			// false.
			return GetClaudeDesktopStaleReasons().Count == 0;
		}

		internal static List<string> GetClaudeDesktopStaleReasons()
		{
			try
			{
				var reasons = new List<string>();
				// The main config path and every virtualized copy are checked, and their reasons
				// are pooled into one list.
				var paths = new List<string> { ClaudeDesktopConfigWriter.GetConfigPath() };
				paths.AddRange(ClaudeDesktopConfigWriter.GetVirtualizedConfigPaths());
				foreach (var path in paths)
				{
					// A missing or blank file is parsed as "{}", so it yields no rhino entry and
					// counts as unmanaged.
					string existing = File.Exists(path) ? File.ReadAllText(path) : "";
					bool managed = DesktopRuntimeSetup.IsManaged(((JObject.Parse(string.IsNullOrWhiteSpace(existing) ? "{}" : existing))["mcpServers"]?["rhino"]?["args"] as JArray)?.Values<string>());
					// Managed entries are checked against DesktopRuntimeSetup.Arguments with no
					// resources folder, and also get the runtime's repair reasons. Unmanaged
					// entries are checked against the plugin resources folder.
					reasons.AddRange(ClaudeDesktopConfigWriter.GetStaleReasons(existing, managed ? null : GetPluginResourcesDir(), File.Exists, managed ? DesktopRuntimeSetup.Arguments : null));
					if (managed)
						reasons.AddRange(DesktopRuntimeSetup.GetRepairReasons(TryGetBundledWheel()));
				}
				return reasons;
			}
			catch (Exception ex)
			{
				// Any exception, such as malformed JSON, becomes a single reason carrying its
				// message.
				return new List<string> { "could not read Claude Desktop config: " + ex.Message };
			}
		}

		internal static bool IsCodexDesktopAlreadyConfigured()
		{
			// Same pattern as the desktop check: configured only when no reason is reported.
			return GetCodexStaleReasons().Count == 0;
		}
	}
}
