using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Eto.Forms;
using Rhino;
using RhinoElnerio.AI;
using RhinoElnerio.UI;
using Xunit;

namespace RhinoElnerio.Tests
{
    /// <summary>The chat panel's native UI (what runs on Rhino 7), created in this process on Rhino's UI loop.</summary>
    [Collection("Rhino")]
    public class ChatPanelTests
    {
        /// <summary>
        /// Reads a private instance field by name. A misspelled name gives a null FieldInfo and so
        /// a NullReferenceException.
        /// </summary>
        private static T Field<T>(ChatPanel panel, string name) =>
            (T)typeof(ChatPanel).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(panel);

        /// <summary>
        /// Type.EmptyTypes selects the overload of the private method that takes no parameters,
        /// which is then invoked.
        /// </summary>
        private static void Call(ChatPanel panel, string method) =>
            typeof(ChatPanel).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null).Invoke(panel, null);

        /// <summary>
        /// Polls done, pumping one UI message and sleeping 5 ms each round, until it is true or the
        /// deadline passes. The assert checks done once more, so a condition that turns true at the
        /// deadline still passes.
        /// </summary>
        private static void PumpUntil(Func<bool> done, string what, int seconds = 30)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < until)
            {
                RhinoApp.PumpOnce();
                System.Threading.Thread.Sleep(5);
            }
            Assert.True(done(), "Timed out waiting for " + what);
        }

        /// <summary>Opens the panel as Rhino does, then applies the settings as the Settings dialog's Ok does
        /// (without writing config.json, which other tests read). A crash guard left by a page that never
        /// loaded makes the start-up watchdog switch to the native UI at once.</summary>
        private static ChatPanel OpenPanel(AIConfig config)
        {
            // This thread becomes Rhino's UI thread before any document or panel is made.
            RhinoApp.BecomeUiThread();
            // A document is created only when none is active, so tests in the same process share
            // it.
            if (RhinoDoc.ActiveDoc == null) RhinoDoc.Create(null);
            Directory.CreateDirectory(TestEnvironment.AppDataDir);
            // Only the guard file's presence matters; its text is arbitrary.
            File.WriteAllText(Path.Combine(TestEnvironment.AppDataDir, "webview_guard"), "earlier start");
            var panel = new ChatPanel();
            // Ready means the native input and the orchestrator both exist and no turn is running.
            PumpUntil(() => Field<TextArea>(panel, "_nativeInput") != null && Field<AIOrchestrator>(panel, "_orchestrator") != null
                && !Field<bool>(panel, "_isProcessing"), "the native UI, ready");

            // The first orchestrator is kept so the wait below can tell when
            // InitializeOrchestrator has replaced it.
            var first = Field<AIOrchestrator>(panel, "_orchestrator");
            typeof(ChatPanel).GetField("_config", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(panel, config);
            Call(panel, "InitializeOrchestrator");
            PumpUntil(() => Field<AIOrchestrator>(panel, "_orchestrator") != first, "the orchestrator for the new settings");
            return panel;
        }

        private static void TypeAndSend(ChatPanel panel, string text)
        {
            // Sets the input and clicks Send as a user would, so the panel's own send handler
            // runs.
            Field<TextArea>(panel, "_nativeInput").Text = text;
            Field<Button>(panel, "_nativeSendButton").PerformClick();
        }

        private static string Transcript(ChatPanel panel) => Field<TextArea>(panel, "_nativeTranscript").Text;

        [Fact]
        public void ByokTurnFromThePanelRunsTheNamedToolAndShowsTheReply()
        {
            using var provider = new StandInServer("AiProvider/ai_provider.py");
            var panel = OpenPanel(ChatOrchestratorTests.Byok(provider));
            try
            {
                // The count before sending, so the check below expects exactly one more point.
                int before = ChatOrchestratorTests.CountPoints();
                TypeAndSend(panel, "add_point {\"location\":[8,8,8]}");

                PumpUntil(() => Transcript(panel).Contains("Tool result: "), "the reply");
                Assert.Equal(before + 1, ChatOrchestratorTests.CountPoints());
                // The last point in the document is the one this turn made, and its id must appear
                // in the reply.
                var point = RhinoDoc.ActiveDoc.Objects.Last(o => o.Geometry is Rhino.Geometry.Point);
                Assert.Contains(point.Id.ToString(), Transcript(panel));
                // The button's text returning to "Send" marks the end of the turn.
                PumpUntil(() => Field<Button>(panel, "_nativeSendButton").Text == "Send", "the input to be given back");
            }
            finally { panel.Dispose(); }
        }

        [Fact]
        public void EmptySendAfterAModeSwitchSendsNothingAndTheNextMessageCarriesTheContext()
        {
            using var provider = new StandInServer("AiProvider/ai_provider.py");
            var panel = OpenPanel(ChatOrchestratorTests.Byok(provider));
            try
            {
                TypeAndSend(panel, "add_point {\"location\":[7,7,7]}");
                // Both the turn's end and its reply must be seen before the mode switch.
                PumpUntil(() => Field<Button>(panel, "_nativeSendButton").Text == "Send" && Transcript(panel).Contains("Tool result: "), "the first turn");
                var modes = Field<DropDown>(panel, "_nativeModeDropdown");
                // Switches mode away and back, which the later message relies on for its
                // carried-over context.
                modes.SelectedIndex = 2;
                modes.SelectedIndex = 0;
                int points = ChatOrchestratorTests.CountPoints(), posts = provider.Posts;

                // An empty send: after about 100 pumps of at least 10 ms each, neither the
                // provider's post count nor the point count may change.
                TypeAndSend(panel, "");
                for (int i = 0; i < 100; i++) { RhinoApp.PumpOnce(); System.Threading.Thread.Sleep(10); }
                Assert.Equal(posts, provider.Posts);
                Assert.Equal(points, ChatOrchestratorTests.CountPoints());

                // Only the carried-over context names a tool, so the reply to this message runs it.
                TypeAndSend(panel, "what now?");
                // The tool result is looked for only after "You: what now?", so the first turn's
                // result does not count.
                PumpUntil(() =>
                {
                    var text = Transcript(panel);
                    int you = text.IndexOf("You: what now?");
                    return you >= 0 && text.IndexOf("Tool result: ", you) > 0;
                }, "the reply");
                Assert.Equal(points + 1, ChatOrchestratorTests.CountPoints());

                // The turn must end before the mode changes, or the next empty send would meet a
                // busy panel.
                PumpUntil(() => Field<Button>(panel, "_nativeSendButton").Text == "Send", "the end of the turn");
                modes.SelectedIndex = 1; // Grasshopper
                posts = provider.Posts;
                TypeAndSend(panel, "");
                for (int i = 0; i < 100; i++) { RhinoApp.PumpOnce(); System.Threading.Thread.Sleep(10); }
                Assert.Equal(posts, provider.Posts);
                modes.SelectedIndex = 0; // the mode is saved for the next panel
            }
            finally { panel.Dispose(); }
        }

        [Fact]
        public void OptedInTurnSendsItsTraceAndTheGoodButtonItsRatingWhereTheSettingPoints()
        {
            using var provider = new StandInServer("AiProvider/ai_provider.py");
            using var telemetry = new StandInServer("Telemetry/telemetry_rest.py");
            var config = ChatOrchestratorTests.Byok(provider);
            config.TelemetryOptIn = true;
            config.InstallationId = "panel-telemetry";
            config.TelemetryLastSyncUtc = DateTime.UtcNow.ToString("o"); // no config.json write after a send
            TestEnvironment.PointTelemetryAt(telemetry.BaseUrl);
            var panel = OpenPanel(config);
            try
            {
                TypeAndSend(panel, "add_point {\"location\":[9,9,9]}");
                // The ?. covers the button field still being null while the turn runs.
                PumpUntil(() => Field<Button>(panel, "_nativeGoodButton")?.Visible == true, "the rating buttons");
                var trace = Assert.Single(telemetry.Rows("conversation_traces", 1));
                Assert.Equal("add_point", (string)trace["tool_events"][0]["tool_name"]);

                Field<Button>(panel, "_nativeGoodButton").PerformClick();
                // The rating row's conversation id is the trace's id with "_rating" appended; the
                // good button rates 2.
                var rating = telemetry.Rows("conversation_traces", 2).Single(r => (string)r["conversation_id"] == (string)trace["conversation_id"] + "_rating");
                Assert.Equal(2, (int)rating["rating"]);
            }
            finally
            {
                TestEnvironment.PointTelemetryAt(null);
                panel.Dispose();
            }
        }

        [Fact]
        public void SmallTalkGetsAQuickReplyWithoutABackendAndTheChatIsSavedAndLoadedBack()
        {
            // No provider runs at this address: the quick reply must not need one.
            var config = new AIConfig { AuthMode = "byok", ByokApiKey = "sk-test", ByokBaseUrl = "http://127.0.0.1:9/v1" };
            var panel = OpenPanel(config);
            try
            {
                var chats = Path.Combine(TestEnvironment.AppDataDir, "chats");
                // Counts existing chat files so the check below expects exactly one more.
                int saved = Directory.Exists(chats) ? Directory.GetFiles(chats, "*.json").Length : 0;
                TypeAndSend(panel, "Hello!");
                PumpUntil(() => Transcript(panel).Contains("Elnerio: Hey! Ready to model."), "the quick reply");
                PumpUntil(() => Directory.Exists(chats) && Directory.GetFiles(chats, "*.json").Length == saved + 1, "the saved chat");
                PumpUntil(() => Field<string>(panel, "_activeChatId") != null, "the chat's id");

                // A new chat clears the transcript, so the reply shown later must come from
                // loading the saved chat.
                Call(panel, "StartNativeNewChat");
                Assert.DoesNotContain("Hey! Ready to model.", Transcript(panel));
                Call(panel, "ShowNativeHistory");
                var history = Field<DropDown>(panel, "_nativeHistoryDropdown");
                var shown = history.ShownItems.Select(o => o.ToString()).ToList();
                // History entries read as the first message followed by " [", so the saved chat is
                // found by its "Hello!" start.
                history.SelectedIndex = shown.FindIndex(t => t.StartsWith("Hello! ["));
                Field<Button>(panel, "_nativeLoadHistoryButton").PerformClick();

                Assert.Contains("Hello!", Transcript(panel));
                Assert.Contains("Hey! Ready to model.", Transcript(panel));
            }
            finally { panel.Dispose(); }
        }
    }
}
