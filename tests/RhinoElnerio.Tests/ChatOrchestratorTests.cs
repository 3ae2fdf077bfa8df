using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Rhino;
using RhinoElnerio.AI;
using Xunit;

namespace RhinoElnerio.Tests
{
    /// <summary>Chat turns through AIOrchestrator.SendMessageAsync against the outside-server stand-ins.</summary>
    [Collection("Rhino")]
    public class ChatOrchestratorTests
    {
        /// <summary>What the orchestrator reported during one turn.</summary>
        internal sealed class TurnLog
        {
            public readonly List<string> Text = new List<string>();
            public readonly List<string> Errors = new List<string>();
            public readonly List<string> ToolsStarted = new List<string>();
            public readonly List<string> ToolsCompleted = new List<string>();
            public readonly List<string> Plans = new List<string>();
            public string AllText { get { lock (this) return string.Concat(Text); } }
        }

        internal static AIConfig Byok(StandInServer provider, string byokProvider = "openai_compatible") => new AIConfig
        {
            AuthMode = "byok", ByokProvider = byokProvider, ByokBaseUrl = provider.BaseUrl + "/v1",
            ByokApiKey = "sk-test", ByokAnthropicApiKey = "sk-ant-test", EnableAutoContext = false, ByokSessionCostCapUsd = 0,
        };

        /// <summary>Sends one message on a worker while this thread turns Rhino's UI loop; <paramref name="onPump"/> runs on the UI thread between turns of the loop.</summary>
        internal static TurnLog Send(AIOrchestrator orchestrator, string message, string mode = "chat", Action<TurnLog> onPump = null)
        {
            RhinoApp.BecomeUiThread();
            if (RhinoDoc.ActiveDoc == null) RhinoDoc.Create(null);
            var log = new TurnLog();
            orchestrator.OnTextDelta += t => { lock (log) log.Text.Add(t); };
            orchestrator.OnError += e => { lock (log) log.Errors.Add(e); };
            orchestrator.OnToolCallStart += (name, _) => { lock (log) log.ToolsStarted.Add(name); };
            orchestrator.OnToolCallComplete += (name, ok, detail, hint) => { lock (log) log.ToolsCompleted.Add(name + (ok ? ": ok" : ": failed: " + detail)); };
            orchestrator.OnPlanDetected += p => { lock (log) log.Plans.Add(p); };
            var task = Task.Run(() => orchestrator.SendMessageAsync(message, default, mode));
            var until = DateTime.UtcNow.AddSeconds(60);
            while (!task.IsCompleted && DateTime.UtcNow < until)
            {
                RhinoApp.PumpOnce();
                onPump?.Invoke(log);
                System.Threading.Thread.Sleep(5);
            }
            Assert.True(task.IsCompleted, "The turn did not finish. Text: " + log.AllText);
            task.GetAwaiter().GetResult();
            return log;
        }

        internal static int CountPoints() => RhinoDoc.ActiveDoc.Objects.Count(o => o.Geometry is Rhino.Geometry.Point);

        [Fact]
        public void AnthropicStreamedTurnRunsTheNamedToolAndQuotesItsResult()
        {
            using var provider = new StandInServer("AiProvider/ai_provider.py");
            using var orchestrator = new AIOrchestrator(Byok(provider, "anthropic"));
            RhinoApp.BecomeUiThread();
            if (RhinoDoc.ActiveDoc == null) RhinoDoc.Create(null);
            int before = CountPoints();

            var log = Send(orchestrator, "Please add_point {\"location\":[4,5,6]} for me");

            Assert.Empty(log.Errors);
            Assert.Equal(new[] { "add_point: ok" }, log.ToolsCompleted);
            Assert.Equal(before + 1, CountPoints());
            var point = RhinoDoc.ActiveDoc.Objects.Last(o => o.Geometry is Rhino.Geometry.Point);
            Assert.Contains("Tool result: ", log.AllText);
            Assert.Contains(point.Id.ToString(), log.AllText);
        }

        [Fact]
        public void HostedProxyRefusalShowsTheTrialMessageAndRunsNothing()
        {
            using var proxy = new StandInServer("ElnerioProxy/elnerio_proxy.py");
            var config = new AIConfig { AuthMode = "hosted", AuthToken = "trial-token", ProxyUrl = proxy.BaseUrl + "/v1/chat", EnableAutoContext = false };
            using var orchestrator = new AIOrchestrator(config);
            RhinoApp.BecomeUiThread();
            if (RhinoDoc.ActiveDoc == null) RhinoDoc.Create(null);
            int before = CountPoints();

            var log = Send(orchestrator, "add_point {\"location\":[1,1,1]}");

            Assert.Contains(log.Errors, e => e.Contains("Trial or subscription check refused."));
            Assert.Empty(log.ToolsStarted);
            Assert.Equal(before, CountPoints());
        }

        [Fact]
        public void ConsultModeOffersOnlyReadingToolsSoAWriteRequestChangesNothing()
        {
            using var provider = new StandInServer("AiProvider/ai_provider.py");
            using var orchestrator = new AIOrchestrator(Byok(provider));
            RhinoApp.BecomeUiThread();
            if (RhinoDoc.ActiveDoc == null) RhinoDoc.Create(null);
            int before = CountPoints();

            var log = Send(orchestrator, "get_scene_info {} then add_point {\"location\":[7,7,7]}", mode: "consult");

            Assert.Empty(log.Errors);
            Assert.Equal(new[] { "get_scene_info: ok" }, log.ToolsCompleted);
            Assert.Equal(before, CountPoints());
        }

        [Fact]
        public void CircuitBreakerBlocksARepeatedlyFailingToolAndStopsTheLoop()
        {
            using var provider = new StandInServer("AiProvider/ai_provider.py");
            using var orchestrator = new AIOrchestrator(Byok(provider, "anthropic"));
            var bad = "add_point {\"location\":\"nowhere\"} ";
            var badLine = "add_line {\"start\":\"a\",\"end\":\"b\"} ";

            var log = Send(orchestrator, bad + bad + bad + bad + badLine + badLine);

            Assert.Equal(6, log.ToolsCompleted.Count);
            Assert.All(log.ToolsCompleted, c => Assert.Contains("failed", c));
            Assert.Equal("add_point: failed: Blocked after repeated failures", log.ToolsCompleted[3]);
            Assert.Contains("Stopping here: several tool calls in a row failed", log.AllText);
            Assert.DoesNotContain("Tool result: ", log.AllText); // the provider was not asked again
        }

        [Fact]
        public void PlanModeWaitsForApprovalAndSendsTheAnswerOn()
        {
            using var provider = new StandInServer("AiProvider/ai_provider.py");
            var config = Byok(provider);
            config.EnablePlanMode = true;
            using var orchestrator = new AIOrchestrator(config);
            // The user answers once the plan is shown (again on each pass of the loop until the turn takes it).
            var log = Send(orchestrator, "My idea:\n```plan\n1. draw a box\n```", onPump: l =>
            {
                lock (l) if (l.Plans.Count > 0 && !l.AllText.Contains("You said: Approved")) orchestrator.ResolvePlanApproval("Approved, go ahead");
            });

            Assert.Equal("1. draw a box", log.Plans.Single().Trim());
            Assert.Contains("You said: Approved, go ahead", log.AllText);
        }

        [Fact]
        public void ByokSessionCostCapStopsTheTurnBeforeAnyToolRuns()
        {
            using var provider = new StandInServer("AiProvider/ai_provider.py");
            var config = Byok(provider);
            config.ByokSessionCostCapUsd = 0.0001;
            using var orchestrator = new AIOrchestrator(config);
            RhinoApp.BecomeUiThread();
            if (RhinoDoc.ActiveDoc == null) RhinoDoc.Create(null);
            int before = CountPoints();

            var log = Send(orchestrator, "add_point {\"location\":[2,2,2]}");

            Assert.Contains(log.Errors, e => e.StartsWith("Session cost cap reached"));
            Assert.Empty(log.ToolsStarted);
            Assert.Equal(before, CountPoints());
        }

        [Fact]
        public void LocalCliTurnsInClaudeCodeAndCodexModeAddABoxThroughTheRhinoServer()
        {
            var codexConfig = CodexConfigWriter.GetConfigPath();
            Assert.StartsWith(TestEnvironment.Root, codexConfig);
            Assert.True(CodexConfigWriter.TryApply("", TestEnvironment.DesktopRuntimePython, null, out var toml, out var refusal, DesktopRuntimeSetup.Arguments), refusal);
            Directory.CreateDirectory(Path.GetDirectoryName(codexConfig));
            File.WriteAllText(codexConfig, toml);

            RhinoApp.BecomeUiThread();
            if (RhinoDoc.ActiveDoc == null) RhinoDoc.Create(null);
            var plugin = RhinoElnerioPlugin.Instance ?? new RhinoElnerioPlugin();
            plugin.StartMcpServer();
            try
            {
                Assert.NotNull(plugin.ActiveMcpPort);
                var stubs = Path.Combine(StandInServer.RepoRoot, "stubs");
                var claudeConfig = new AIConfig { AuthMode = "agent_cli", AgentCliPath = Path.Combine(stubs, "ClaudeCli", "claude"), EnableAutoContext = false };
                foreach (var config in new[]
                {
                    claudeConfig,
                    new AIConfig { AuthMode = "codex", CodexCliPath = Path.Combine(stubs, "CodexCli", "codex"), EnableAutoContext = false },
                })
                {
                    using var orchestrator = new AIOrchestrator(config);
                    int before = RhinoDoc.ActiveDoc.Objects.Count();

                    var log = Send(orchestrator, "add_box {\"corner\":[0,0,0],\"x\":1,\"y\":1,\"z\":1}");

                    Assert.Empty(log.Errors);
                    Assert.Equal(before + 1, RhinoDoc.ActiveDoc.Objects.Count());
                    Assert.Contains("Tool result: ", log.AllText);
                    Assert.Contains(RhinoDoc.ActiveDoc.Objects.Last().Id.ToString(), log.AllText);
                }

                // Claude Code's own shell and file tools stay behind its permission check.
                using (var claude = new AIOrchestrator(claudeConfig))
                {
                    var target = Path.Combine(TestEnvironment.Root, "written-by-cli.txt");
                    Send(claude, "Write {\"file_path\":" + Newtonsoft.Json.JsonConvert.ToString(target) + ",\"content\":\"x\"}");
                    Assert.False(File.Exists(target));
                }
            }
            finally
            {
                plugin.StopMcpServer();
            }
        }
    }
}
