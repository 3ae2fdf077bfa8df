using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using Rhino;
using RhinoElnerio.AI;
using RhinoElnerio.UI;
using Xunit;

namespace RhinoElnerio.Tests
{
    /// <summary>
    /// Settings and setup: the Settings dialog driven through its controls, the BYOK key test against the
    /// AI provider stand-in, the outside clients' config checks, AIConfig's rules, the start-up check and the
    /// admin panel in Rhino.exe.
    /// </summary>
    [Collection("Rhino")]
    public class SettingsAndSetupTests
    {
        private static IEnumerable<Control> All(Control root) => new[] { root }.Concat(root.VisualControls.SelectMany(All));

        private static T Find<T>(Control root, Func<T, bool> match) where T : Control => All(root).OfType<T>().First(match);

        private static Button ButtonNamed(Control root, string text) => Find<Button>(root, b => b.Text == text);

        private static Button SaveButton(Control root) => Find<Button>(root, b => b.Text.StartsWith("Save"));

        private static DropDown DropDownWith(Control root, string firstItem) =>
            Find<DropDown>(root, d => d.Items.Count > 0 && d.Items[0].Text.StartsWith(firstItem));

        /// <summary>The control that follows, in the same layout, the innermost child holding a match (a field after its label).</summary>
        private static Control NextTo(Control root, Func<Control, bool> match)
        {
            var children = root.VisualControls.ToList();
            foreach (var child in children)
            {
                var found = NextTo(child, match);
                if (found != null) return found;
            }
            for (int i = 0; i < children.Count - 1; i++)
                if (All(children[i]).Any(match)) return children[i + 1];
            return null;
        }

        private static SettingsDialog OpenSettings(AIConfig config)
        {
            RhinoApp.BecomeUiThread();
            return new SettingsDialog(config);
        }

        private static void PumpUntil(Func<bool> done, int seconds = 15)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < until)
            {
                RhinoApp.PumpOnce();
                System.Threading.Thread.Sleep(10);
            }
        }

        private static string CaptureConsole(Action action)
        {
            var old = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(captured));
            try { action(); }
            finally { Console.SetOut(old); }
            return captured.ToString();
        }

        [Fact]
        public void SavingTheSettingsDialogWritesEachAccessModeIntoTheConfig()
        {
            var config = new AIConfig { AuthMode = "mcp_desktop", ByokApiKey = "sk-openai-kept" };
            var dialog = OpenSettings(config);
            DropDownWith(dialog, "Desktop App").SelectedIndex = 1;
            DropDownWith(dialog, "OpenAI-Compatible").SelectedIndex = 1; // Claude (Anthropic)
            Find<PasswordBox>(dialog, _ => true).Text = "sk-ant-typed";
            ((TextBox)NextTo(dialog, c => c is Label l && l.Text.StartsWith("Base URL"))).Text = "http://127.0.0.1:9/v1";
            Find<CheckBox>(dialog, c => c.Text.StartsWith("Donate redacted usage telemetry")).Checked = true;
            SaveButton(dialog).PerformClick();

            Assert.Equal(DialogResult.Ok, dialog.Result);
            Assert.Equal("byok", config.AuthMode);
            Assert.Equal("anthropic", config.ByokProvider);
            Assert.Equal("sk-ant-typed", config.ByokAnthropicApiKey);
            Assert.Equal("sk-openai-kept", config.ByokApiKey);
            Assert.Equal("http://127.0.0.1:9/v1", config.ByokBaseUrl);
            Assert.True(config.TelemetryOptIn);
            Assert.Null(config.Validate());

            dialog = OpenSettings(config);
            DropDownWith(dialog, "Desktop App").SelectedIndex = 2;
            DropDownWith(dialog, "Claude Code").SelectedIndex = 1; // Codex
            ((TextBox)NextTo(dialog, c => c is Label l && l.Text == "Custom executable path (optional)")).Text = " /opt/codex/bin/codex ";
            SaveButton(dialog).PerformClick();
            Assert.Equal("codex", config.AuthMode);
            Assert.Equal("/opt/codex/bin/codex", config.CodexCliPath);
            Assert.Equal("sk-ant-typed", config.ByokAnthropicApiKey);

            dialog = OpenSettings(config);
            DropDownWith(dialog, "Desktop App").SelectedIndex = 0;
            SaveButton(dialog).PerformClick();
            Assert.Equal("mcp_desktop", config.AuthMode);
            Assert.True(config.EnableMcpServer);
            Assert.Equal("desktop", config.McpMode);

            // Claude Code serves the tools through the Desktop runtime, prepared here.
            Assert.NotNull(TestEnvironment.DesktopRuntimePython);
            dialog = OpenSettings(config);
            DropDownWith(dialog, "Desktop App").SelectedIndex = 2;
            DropDownWith(dialog, "Claude Code").SelectedIndex = 0;
            SaveButton(dialog).PerformClick();
            Assert.Equal("agent_cli", config.AuthMode);
        }

        [Fact]
        public void ByokTestConnectionReportsAValidKeyAndARefusedOne()
        {
            using var provider = new StandInServer("AiProvider/ai_provider.py", "--key good-key");
            var dialog = OpenSettings(new AIConfig { AuthMode = "byok", ByokProvider = "anthropic", ByokBaseUrl = provider.BaseUrl + "/v1" });
            var key = Find<PasswordBox>(dialog, _ => true);
            var test = ButtonNamed(dialog, "Test Connection");
            var result = (Label)NextTo(dialog, c => ReferenceEquals(c, test));

            string Try(string typed)
            {
                key.Text = typed;
                test.PerformClick();
                PumpUntil(() => result.Text != "Testing...");
                return result.Text;
            }

            Assert.Equal("API key rejected (401). Check your Anthropic key.", Try("bad-key"));
            Assert.Equal("Anthropic API key is valid.", Try("good-key"));
            Assert.Equal("Please enter an API key first.", Try(""));
        }

        /// <summary>Starts an MCP server as its client would (command, args, ApplicationData) and sends it these lines; returns its answers.</summary>
        internal static List<JObject> Converse(string command, IEnumerable<string> args, string configDir, params string[] requests)
        {
            var start = new ProcessStartInfo(command, string.Join(" ", args.Select(DesktopRuntimeSetup.Quote)))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = configDir;
            using var server = Process.Start(start);
            foreach (var request in requests) server.StandardInput.WriteLine(request);
            server.StandardInput.Close();
            var answers = server.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
            server.WaitForExit();
            return answers;
        }

        [Fact]
        public void EachConfigureButtonPreparesTheRuntimeOnceAndTheServerItWritesAddsABox()
        {
            using var rhino = new RhinoSession();
            rhino.WaitFor("Panels registered");
            Directory.CreateDirectory(rhino.AppDataDir);
            File.WriteAllText(Path.Combine(rhino.AppDataDir, "webview_guard"), "earlier start");
            rhino.Type("ElnerioMcp", "Enable", "Elnerio");
            rhino.WaitFor("MCP server enabled on port ");
            // The panel rebuilds its controls when a setup check ends, so each step looks again before it acts.
            foreach (var app in new[] { "ChatGPT / Codex", "Claude Desktop", "Claude Code" })
            {
                for (int tries = 0; !rhino.Output.Contains(": Rhino was added to " + app.Replace("ChatGPT / ", "")); tries++)
                {
                    Assert.True(tries < 60, "Setup never finished for " + app + ":\n" + rhino.Output);
                    int from = rhino.Output.Length;
                    rhino.Type("show");
                    System.Threading.Thread.Sleep(500);
                    var shown = rhino.Output.Substring(from);
                    var setUp = Regex.Match(shown, @"(\d+) Button ""Set up""");
                    var button = Regex.Match(shown, @"(\d+) Button ""Set up " + Regex.Escape(app) + "\"");
                    if (!shown.Contains("Check setup again\"") || shown.Contains("Preparing")) continue;
                    if (setUp.Success) rhino.Type("click " + setUp.Groups[1].Value);
                    else if (button.Success) rhino.Type("click " + button.Groups[1].Value);
                    else rhino.Type($"pick {Regex.Match(shown, @"(\d+) DropDown \[[^\]]*ChatGPT").Groups[1].Value} {app}");
                }
            }

            var home = Path.Combine(rhino.ConfigDir, "home");
            var written = new[] { Path.Combine(home, ".claude.json"), Path.Combine(rhino.ConfigDir, "Claude", "claude_desktop_config.json") }
                .Select(f => (JObject)JObject.Parse(File.ReadAllText(f))["mcpServers"]["rhino"]).ToList();
            var codex = CodexConfigWriter.ReadEntry(File.ReadAllText(Path.Combine(rhino.ConfigDir, "codex", "config.toml")));
            var runtime = Path.Combine(rhino.ConfigDir, "data", "RhinoElnerio", "Desktop");
            var launch = new[] { "-I", Path.Combine(runtime, "desktop_runtime.py"), "launch" };
            var python = Path.Combine(Directory.GetDirectories(Path.Combine(runtime, "generations")).Single(), "env", "Scripts", "python.exe");
            Assert.All(written, e => Assert.Equal(python, (string)e["command"]));
            Assert.All(written, e => Assert.Equal(launch, e["args"].Values<string>()));
            Assert.Equal(python, codex.Command);
            Assert.Equal(launch, codex.Arguments);

            var answers = Converse(python, launch, rhino.ConfigDir,
                @"{""jsonrpc"":""2.0"",""id"":1,""method"":""initialize"",""params"":{}}",
                @"{""jsonrpc"":""2.0"",""id"":2,""method"":""tools/list""}",
                @"{""jsonrpc"":""2.0"",""id"":3,""method"":""tools/call"",""params"":{""name"":""add_box"",""arguments"":{""corner"":[0,0,0],""x"":2,""y"":3,""z"":4}}}",
                @"{""jsonrpc"":""2.0"",""id"":4,""method"":""tools/call"",""params"":{""name"":""get_scene_info"",""arguments"":{}}}");
            Assert.Equal("rhino", (string)answers[0]["result"]["serverInfo"]["name"]);
            Assert.Contains("add_box", answers[1]["result"]["tools"].Select(t => (string)t["name"]));
            Assert.False((bool)answers[2]["result"]["isError"]);
            var box = JObject.Parse((string)answers[2]["result"]["content"][0]["text"]);
            Assert.Contains((string)box["result"]["id"], (string)answers[3]["result"]["content"][0]["text"]);
            rhino.Exit();
        }

        [Fact]
        public void TheRhinoServerAnswersAToolCallWithAnErrorWhileMcpIsNotStarted()
        {
            var answer = Converse(TestEnvironment.DesktopRuntimePython, DesktopRuntimeSetup.Arguments, Path.Combine(TestEnvironment.Root, "no-rhino"),
                @"{""jsonrpc"":""2.0"",""id"":1,""method"":""tools/call"",""params"":{""name"":""add_box"",""arguments"":{}}}").Single();
            Assert.True((bool)answer["result"]["isError"]);
            Assert.StartsWith("Rhino MCP is not running. Start MCP in Rhino", (string)answer["result"]["content"][0]["text"]);
        }

        [Fact]
        public void TheSettingsWindowReopensWhereItWasKeptOnScreen()
        {
            var state = Path.Combine(TestEnvironment.AppDataDir, "settings-window.json");
            Directory.CreateDirectory(TestEnvironment.AppDataDir);
            File.WriteAllText(state, "{\"x\":3000,\"y\":40}");
            var dialog = OpenSettings(new AIConfig());

            dialog.Show();
            Assert.Equal(new Eto.Drawing.Point(1920 - dialog.Width, 40), dialog.Location);

            dialog.Location = new Eto.Drawing.Point(120, 200);
            dialog.Close();
            var saved = JObject.Parse(File.ReadAllText(state));
            Assert.Equal(120, (int)saved["x"]);
            Assert.Equal(200, (int)saved["y"]);
        }

        [Fact]
        public void ClaudeDesktopEntriesAreStaleForEachWayTheyDifferFromWhatSetupWrites()
        {
            var fresh = new JObject { ["mcpServers"] = new JObject { ["rhino"] = ClaudeDesktopConfigWriter.BuildServerEntry("/usr/bin/python3", "/opt/elnerio/Resources") } };
            List<string> Reasons(Action<JObject> change)
            {
                var copy = (JObject)fresh.DeepClone();
                change((JObject)copy["mcpServers"]["rhino"]);
                return ClaudeDesktopConfigWriter.GetStaleReasons(copy.ToString(), "/opt/elnerio/Resources", path => path == "/usr/bin/python3");
            }

            Assert.Empty(Reasons(_ => { }));
            Assert.Equal(new[] { "not configured" }, ClaudeDesktopConfigWriter.GetStaleReasons("{\"mcpServers\":{}}", null, File.Exists));
            Assert.Equal(new[] { "config is not valid JSON" }, ClaudeDesktopConfigWriter.GetStaleReasons("{oops", null, File.Exists));
            Assert.Equal(new[] { "no command" }, Reasons(e => e.Remove("command")));
            Assert.Equal(new[] { "Python not found at /gone/python3" }, Reasons(e => e["command"] = "/gone/python3"));
            Assert.Equal(new[] { "unexpected server arguments" }, Reasons(e => e["args"] = new JArray("server.py")));
            Assert.Equal(new[] { "UTF-8 mode not enabled" }, Reasons(e => ((JObject)e["env"]).Remove("PYTHONUTF8")));
            Assert.Equal(new[] { "points at a different Elnerio install" }, Reasons(e => e["env"]["RHINO_ELNERIO_RESOURCES_DIR"] = "/old/Resources"));
        }

        [Fact]
        public void CodexEntriesAreStaleForEachWayTheyDifferFromWhatSetupWrites()
        {
            Assert.True(CodexConfigWriter.TryApply("", "/usr/bin/python3", "/opt/res", out var written, out _));
            List<string> Reasons(string toml) => CodexConfigWriter.GetStaleReasons(CodexConfigWriter.ReadEntry(toml), "/opt/res", p => p == "/usr/bin/python3");

            Assert.Empty(Reasons(written));
            Assert.Equal(new[] { "not configured" }, Reasons("[mcp_servers.other]\ncommand = 'x'\n"));
            Assert.Contains("rhino server is disabled", Reasons(written.Replace("[mcp_servers.rhino]\n", "[mcp_servers.rhino]\nenabled = false\n")));
            Assert.Contains("Rhino tools are not auto-approved", Reasons(written.Replace("'approve'", "'prompt'")));
            Assert.Contains("tool timeout too short", Reasons(written.Replace("tool_timeout_sec = 180.0", "tool_timeout_sec = 20.0")));
            Assert.Contains("Codex may start before Rhino tools are ready", Reasons(written.Replace("mcp_optional_startup_grace_ms = 30000", "")));
            Assert.Contains("rhino entry uses an inline or dotted-key layout", Reasons("mcp_servers.rhino.command = '/usr/bin/python3'\n"));
            Assert.Equal(new[] { "points at a different Elnerio install" }, Reasons(written.Replace("/opt/res", "/old/res")));
        }

        [Fact]
        public void TheSavedCodexConnectionIsCheckedInCodexHome()
        {
            var path = CodexConfigWriter.GetConfigPath();
            Assert.StartsWith(TestEnvironment.Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var python = Path.Combine(TestEnvironment.Root, "python3");
            File.WriteAllText(python, "");
            try
            {
                Assert.True(CodexConfigWriter.TryApply("", python, SettingsDialog.GetPluginResourcesDir(), out var plain, out _));
                File.WriteAllText(path, plain);
                Assert.Empty(SettingsDialog.GetCodexStaleReasons());

                // The managed launcher form also needs the prepared Desktop runtime; a damaged one is reported for repair.
                Assert.True(CodexConfigWriter.TryApply("", TestEnvironment.DesktopRuntimePython, null, out var managed, out _, DesktopRuntimeSetup.Arguments));
                File.WriteAllText(path, managed);
                Assert.Empty(SettingsDialog.GetCodexStaleReasons());
                var copied = Directory.GetFiles(Path.Combine(DesktopRuntimeSetup.Root, "generations"), "ToolContracts.json", SearchOption.AllDirectories).Single();
                var intact = File.ReadAllBytes(copied);
                File.AppendAllText(copied, " ");
                try { Assert.Equal(new[] { "Desktop runtime is missing or incomplete; run setup to repair it" }, SettingsDialog.GetCodexStaleReasons()); }
                finally { File.WriteAllBytes(copied, intact); }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void CodexValidationPassesOnlyWhatCodexReportsBackUnchanged()
        {
            var expected = CodexConfigWriter.ReadEntry(CodexConfigWriter.BuildServerBlock("/usr/bin/python3", "/opt/res"));
            var listing = new JObject
            {
                ["enabled"] = true,
                ["transport"] = new JObject
                {
                    ["command"] = "/usr/bin/python3", ["args"] = new JArray("-m", "rhino_mcp.server"),
                    ["env"] = new JObject { ["PYTHONUTF8"] = "1", ["PYTHONIOENCODING"] = "utf-8", ["RHINO_ELNERIO_RESOURCES_DIR"] = "/opt/res" },
                },
            };
            CodexValidationStatus Status(Action<JObject> change, bool timedOut = false, int exit = 0, string path = "/bin/codex")
            {
                var copy = (JObject)listing.DeepClone();
                change(copy);
                return CodexConfigValidation.Evaluate(path, timedOut, exit, copy.ToString(), expected).Status;
            }

            Assert.Equal(CodexValidationStatus.Passed, Status(_ => { }));
            Assert.Equal(CodexValidationStatus.Unavailable, Status(_ => { }, path: null));
            Assert.Equal(CodexValidationStatus.Unavailable, Status(_ => { }, timedOut: true));
            Assert.Equal(CodexValidationStatus.Failed, Status(_ => { }, exit: 1));
            Assert.Equal(CodexValidationStatus.Unavailable, CodexConfigValidation.Evaluate("/bin/codex", false, 0, "not json", expected).Status);
            Assert.Equal(CodexValidationStatus.Failed, Status(l => l["transport"]["command"] = "/other/python"));
            Assert.Equal(CodexValidationStatus.Failed, Status(l => l["transport"]["args"] = new JArray("server.py")));
            Assert.Equal(CodexValidationStatus.Failed, Status(l => l["transport"]["env"]["RHINO_ELNERIO_RESOURCES_DIR"] = "/old/res"));
            Assert.Equal(CodexValidationStatus.Failed, Status(l => ((JObject)l["transport"]["env"]).Remove("PYTHONUTF8")));
            Assert.Equal(CodexValidationStatus.Failed, Status(l => l["enabled"] = false));
        }

        [Fact]
        public void ConfigIsCoercedToSafeValuesWhenSaved()
        {
            var path = Path.Combine(TestEnvironment.Root, "coerce-" + Guid.NewGuid().ToString("N") + ".json");
            new AIConfig { MaxTurns = 0, ByokMaxTurns = 99, MaxRetries = -1, MaxContextTokens = 10, ProxyUrl = "http://proxy.evil.example/v1/chat" }.Save(path);
            var loaded = AIConfig.Load(path);
            Assert.Equal(30, loaded.MaxTurns);
            Assert.Equal(50, loaded.ByokMaxTurns);
            Assert.Equal(0, loaded.MaxRetries);
            Assert.Equal(8000, loaded.MaxContextTokens);
            Assert.Equal("https://proxy.example/v1/chat", loaded.ProxyUrl);

            new AIConfig { MaxTurns = 500, ProxyUrl = "http://127.0.0.1:8123/v1/chat" }.Save(path);
            loaded = AIConfig.Load(path);
            Assert.Equal(100, loaded.MaxTurns);
            Assert.Equal("http://127.0.0.1:8123/v1/chat", loaded.ProxyUrl);
        }

        [Fact]
        public void ConfigValidationHoldsEachAccessModeToWhatItNeeds()
        {
            Assert.Equal("Hosted mode requires an auth token.", new AIConfig { AuthMode = "hosted" }.Validate());
            Assert.False(new AIConfig { AuthMode = "hosted" }.IsConfigured);
            Assert.Equal("Proxy URL must use HTTPS (or localhost for development).",
                new AIConfig { AuthMode = "hosted", AuthToken = "trial", ProxyUrl = "http://proxy.example/v1/chat" }.Validate());
            Assert.False(new AIConfig { AuthMode = "hosted", AuthToken = "trial", ProxyUrl = "http://proxy.example/v1/chat" }.IsConfigured);
            Assert.Null(new AIConfig { AuthMode = "hosted", AuthToken = "trial", ProxyUrl = "http://localhost:8000/v1/chat" }.Validate());

            // BYOK needs the key of the chosen provider, not another one.
            var byok = new AIConfig { AuthMode = "byok", ByokProvider = "openrouter", ByokApiKey = "sk-openai" };
            Assert.Equal("BYOK mode requires an API key. Enter one in Settings.", byok.Validate());
            Assert.False(byok.IsConfigured);
            byok.ByokOpenRouterApiKey = "sk-or";
            Assert.Null(byok.Validate());
            Assert.True(byok.IsConfigured);

            foreach (var local in new[] { "mcp_desktop", "agent_cli", "codex" })
                Assert.Null(new AIConfig { AuthMode = local }.Validate());
        }

        [Fact]
        public void TheStartUpCheckReportsAStaleClaudeDesktopConnectionAndNotAFreshOne()
        {
            var path = ClaudeDesktopConfigWriter.GetConfigPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var python = Path.Combine(TestEnvironment.Root, "python3");
            File.WriteAllText(python, "");
            const string note = "[Rhino Elnerio] Claude Desktop's connection to Rhino needs updating";
            string Check(string config)
            {
                File.WriteAllText(path, config);
                return CaptureConsole(() =>
                {
                    RhinoApp.BecomeUiThread();
                    UpdateChecker.CheckOnStartup();
                    var until = DateTime.UtcNow.AddSeconds(1.5);
                    while (DateTime.UtcNow < until) { RhinoApp.PumpOnce(); System.Threading.Thread.Sleep(10); }
                });
            }
            try
            {
                Assert.True(ClaudeDesktopConfigWriter.TryApply("", python, SettingsDialog.GetPluginResourcesDir(), out var fresh, out _));
                Assert.DoesNotContain(note, Check(fresh));
                Assert.Contains(note + " (Python not found at /gone/python3). Open Settings from the Elnerio panel and click 'Configure Claude Desktop'.",
                    Check(fresh.Replace(python, "/gone/python3")));
                Assert.Contains(note + " (could not read Claude Desktop config", Check("{ not json"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AdminPanelStartsAndStopsMcpWatchesAndExportsSkills()
        {
            using var rhino = new RhinoSession();
            rhino.WaitFor("Panels registered");
            var skills = Path.Combine(rhino.AppDataDir, "skills");
            Directory.CreateDirectory(skills);
            File.WriteAllText(Path.Combine(skills, "mug_body.json"), "{\"id\":\"mug_body\",\"name\":\"Mug body\"}");
            var repo = Path.Combine(rhino.ConfigDir, "home", "Documents", "Projects", "rhino-elnerio"); // a checkout in the user's home
            Directory.CreateDirectory(Path.Combine(repo, ".git"));
            Directory.CreateDirectory(Path.Combine(repo, "plugin", "RhinoMCP"));

            rhino.Type("ElnerioAdmin", "show");
            int shown = rhino.WaitFor("Export Skills & Techniques to Repo\"");
            string Number(string button) => Regex.Match(rhino.Output.Substring(0, shown), @"(\d+) Button """ + Regex.Escape(button) + @"""").Groups[1].Value;
            string mcp = Number("Enable MCP"), watch = Number("Start Watching"), export = Number("Export Skills to Folder"),
                toRepo = Number("Export Skills & Techniques to Repo");

            rhino.Type("click " + mcp);
            int at = rhino.WaitFor("MCP server started on port ");
            int port = int.Parse(File.ReadAllText(Path.Combine(rhino.AppDataDir, "active_port")).Trim());
            using (var client = new TcpClient()) client.Connect(IPAddress.Loopback, port);

            rhino.Type("click " + mcp, "show");
            at = rhino.WaitFor($"{mcp} Button \"Enable MCP\"", at);
            Assert.False(File.Exists(Path.Combine(rhino.AppDataDir, "active_port")));

            rhino.Type("click " + watch);
            at = rhino.WaitFor("Watch & Learn mode started.", at);
            rhino.Type("click " + watch);
            at = rhino.WaitFor("Session exported to: ", at);

            // A failed export is reported as failed.
            Directory.CreateDirectory(Path.Combine(rhino.AppDataDir, "exports"));
            File.WriteAllText(Path.Combine(rhino.AppDataDir, "exports", "skills"), ""); // a file where the folder goes
            rhino.Type("click " + export);
            at = rhino.WaitFor("[MessageBox Error] Export Skills: ", at);
            File.Delete(Path.Combine(rhino.AppDataDir, "exports", "skills"));

            rhino.Type("click " + export);
            at = rhino.WaitFor("[MessageBox Information] Export Skills: Exported 1 skills to: ", at);
            rhino.Type("click " + toRepo);
            rhino.WaitFor("[MessageBox Information] Export to Repo: Exported 1 skills + 0 techniques to repo.", at);
            rhino.Exit();
            Assert.True(File.Exists(Path.Combine(rhino.AppDataDir, "exports", "skills", "mug_body.json")));
            Assert.True(File.Exists(Path.Combine(repo, "plugin", "RhinoMCP", "Resources", "skills", "mug_body.json")));
            Assert.Single(Directory.GetFiles(Path.Combine(rhino.AppDataDir, "exports", "sessions"), "*.json"));
        }
    }
}
