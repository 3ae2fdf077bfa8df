/*
 * Tests the learning loop: tool calls recorded in a SessionTelemetry, handed directly to
 * AutoCaptureAnalyzer, or arriving over the MCP socket are analysed into corrections, preferences,
 * patterns and skill stats, and those stores then put text into the model's context block. Each
 * store keeps an in-memory copy and a JSON file under TestEnvironment.AppDataDir; tests check both
 * what a store matches and what it wrote, and ForgetCached clears a cached static field by
 * reflection so the next call reads the file again. The later tests cover conversation traces and
 * telemetry, which are written or sent only when TelemetryOptIn is true and are checked against a
 * local server that records the rows it receives. Because the files outlive each test, counts are
 * asserted only over entries the test itself created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using RhinoElnerio.AI;
using Xunit;

namespace RhinoElnerio.Tests
{
    /// <summary>
    /// Learning, memory and knowledge: what the plug-in learns from tool outcomes and users, and what it
    /// puts in front of the model. The stores are process-wide, so these tests run one at a time with the
    /// other tests that drive tools (the Rhino collection) and each uses its own tool names.
    /// </summary>
    [Collection("Rhino")]
    public class LearningAndKnowledgeTests
    {
        /// <summary>
        /// Each pair is one call: a null error records a success and any other string a failure
        /// with that message. The calls go in order into a fresh telemetry, and AnalyzeAndLearn
        /// learns from that one session, so an order such as fail, other tool, succeed is what the
        /// analysis sees.
        /// </summary>
        private static void LearnSession(params (string Tool, string Error)[] calls)
        {
            var telemetry = new SessionTelemetry();
            foreach (var (tool, error) in calls)
                telemetry.RecordToolCall(tool, error == null, error, null);
            telemetry.AnalyzeAndLearn();
        }

        /// <summary>
        /// Path of a store's file inside the test's app-data folder.
        /// </summary>
        private static string AppData(string name) => Path.Combine(TestEnvironment.AppDataDir, name);

        /// <summary>Forgets a store's in-memory copy, as a fresh Rhino start does, so it reads its file again.</summary>
        private static void ForgetCached(Type store, string field, object value = null) =>
            store.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

        [Fact]
        public void AFailureRecoveredThroughAnotherToolBecomesACorrectionThatALaterMessageMatches()
        {
            // shell_object fails, cap_planar_holes runs, then shell_object succeeds: a failure
            // recovered through a different tool.
            var recovery = new[] { ("shell_object", "Brep is not closed"), ("cap_planar_holes", (string)null), ("shell_object", (string)null) };
            LearnSession(recovery);
            // A correction seen once is below the confidence the chat injects.
            Assert.Empty(CorrectionStore.MatchByMessage("shell_object the mug body"));

            // A second identical session raises the same correction enough for MatchByMessage to
            // return it for a message that contains the trigger tool's name.
            LearnSession(recovery);
            var match = Assert.Single(CorrectionStore.MatchByMessage("shell_object the mug body"));
            // The raw error text is kept as the category "not_solid", not word for word.
            Assert.Equal("not_solid", match.TriggerError);
            Assert.Equal("Call cap_planar_holes before shell_object", match.CorrectApproach);
            // FormatForContext writes each correction as a "WARNING for <tool>:" line followed by
            // the correct approach.
            Assert.Contains("WARNING for shell_object: Call cap_planar_holes before shell_object",
                CorrectionStore.FormatForContext(new List<Correction> { match }));
            // The correction is also persisted to corrections.json with snake_case keys.
            Assert.Contains("\"trigger_tool\": \"shell_object\"", File.ReadAllText(AppData("corrections.json")));

            // A plain retry, with nothing done in between, teaches nothing.
            LearnSession(("offset_surface", "radius too large"), ("offset_surface", null));
            // GetAll covers every stored correction, not only those above the injection level, so
            // this proves nothing was learned at all.
            Assert.DoesNotContain(CorrectionStore.GetAll(), c => c.TriggerTool == "offset_surface");
        }

        [Fact]
        public void AValueTheUserKeepsChoosingBecomesAPreferenceAfterThreeSessionsAndAScatteredOneNever()
        {
            // Three sessions of three shell_body calls each: wall_thickness stays near 2 (2.0,
            // 2.1, 1.9) while taper jumps from 1 to 9 to 25.
            for (int session = 1; session <= 3; session++)
            {
                // Checked before the third session runs, so two sessions are not enough to make a
                // preference.
                if (session == 3) Assert.DoesNotContain("wall_thickness", PreferenceStore.FormatForContext() ?? "");
                var telemetry = new SessionTelemetry();
                foreach (var (wall, taper) in new[] { (2.0, 1.0), (2.1, 9.0), (1.9, 25.0) })
                    telemetry.RecordToolCall("shell_body", true, null,
                        new Dictionary<string, object> { ["wall_thickness"] = wall, ["taper"] = taper });
                telemetry.AnalyzeAndLearn();
            }

            var context = PreferenceStore.FormatForContext();
            // The values 2.0, 2.1 and 1.9 appear as "2mm"; taper's spread keeps it out entirely.
            Assert.Contains("wall_thickness=2mm", context);
            Assert.DoesNotContain("taper", context);
            // 3 sessions of 3 calls give 9 samples.
            Assert.Equal(9, PreferenceStore.GetAll().Dimensions["wall_thickness"].SampleCount);
            Assert.Contains("wall_thickness", File.ReadAllText(AppData("preferences.json")));
        }

        [Fact]
        public void AutoCapturedPatternsArePromotedOnTheThirdSightingAtMostFivePerDay()
        {
            // Seven distinct loft/rebuild pairs, each fail, other tool, succeed, so one session
            // yields seven recovery patterns, more than the five that may be promoted in a day.
            var session = new List<ToolEvent>();
            for (int i = 0; i < 7; i++)
            {
                session.Add(new ToolEvent { ToolName = "loft_rib_" + i, Success = false, ErrorCategory = "wrong_type", KeyParams = new Dictionary<string, object>() });
                session.Add(new ToolEvent { ToolName = "rebuild_rib_" + i, Success = true, KeyParams = new Dictionary<string, object>() });
                session.Add(new ToolEvent { ToolName = "loft_rib_" + i, Success = true, KeyParams = new Dictionary<string, object>() });
            }
            // Keeps only this test's patterns, those whose id contains "_rib_", since other tests
            // write to the same file.
            JArray Mine() => (JArray)JObject.Parse(File.ReadAllText(AppData("auto_patterns.json")))["patterns"]
                .Where(p => ((string)p["id"]).Contains("_rib_")).Aggregate(new JArray(), (a, p) => { a.Add(p); return a; });

            // Two sightings: each pattern's count reaches 2 and none is promoted.
            for (int sighting = 1; sighting <= 2; sighting++)
            {
                AutoCaptureAnalyzer.AnalyzeSession(session);
                AutoCaptureAnalyzer.PromoteQualifyingPatterns();
            }
            // The id joins the pattern type, trigger tool, error category and recovery tool, e.g.
            // recovery_loft_rib_0_wrong_type_rebuild_rib_0.
            Assert.Contains(Mine(), p => (string)p["id"] == "recovery_loft_rib_0_wrong_type_rebuild_rib_0" && (int)p["occurrence_count"] == 2);
            Assert.DoesNotContain(Mine(), p => (bool)p["promoted"]);

            // The third sighting brings all seven to a count of 3, but promotion stops at the
            // daily limit.
            AutoCaptureAnalyzer.AnalyzeSession(session);
            AutoCaptureAnalyzer.PromoteQualifyingPatterns();
            // A further promotion on the same day finds nothing more to promote and returns 0.
            Assert.Equal(0, AutoCaptureAnalyzer.PromoteQualifyingPatterns());

            var all = (JArray)JObject.Parse(File.ReadAllText(AppData("auto_patterns.json")))["patterns"];
            // Counts every pattern in the file promoted today, not only this test's, and expects
            // exactly five.
            Assert.Equal(5, all.Count(p => (bool)p["promoted"] && ((DateTime)p["promoted_date"]).ToUniversalTime().Date == DateTime.UtcNow.Date));
            // At least one rib pattern has reached three sightings yet stays unpromoted because of
            // the limit.
            Assert.Contains(Mine(), p => !(bool)p["promoted"] && (int)p["occurrence_count"] == 3);
            // Promoted patterns become corrections in CorrectionStore.
            Assert.Contains(CorrectionStore.GetAll(), c => (c.TriggerTool ?? "").Contains("_rib_"));
            var ribs = CorrectionStore.GetAll().Where(c => (c.TriggerTool ?? "").Contains("_rib_")).ToList();
            // Each rib correction has its own id, so promotion did not add the same correction
            // twice.
            Assert.Equal(ribs.Count, ribs.Select(c => c.Id).Distinct().Count());
        }

        [Fact]
        public void DecayAtStartDropsLongUnseenWeakPatternsAndWeakensStrongOnes()
        {
            // Times are in UTC, matching what the decay compares against.
            DateTime daysAgo(int d) => DateTime.UtcNow.AddDays(-d);
            // Three sweep2 patterns: weak and unseen for 60 days, strong and unseen for 38 days,
            // weak and seen 2 days ago.
            var store = new PatternStore
            {
                Patterns =
                {
                    new CandidatePattern { Id = "recovery_stale_weak", Type = "recovery", TriggerTool = "sweep2", OccurrenceCount = 1, SuccessCount = 1, LastSeen = daysAgo(60) },
                    new CandidatePattern { Id = "recovery_stale_strong", Type = "recovery", TriggerTool = "sweep2", OccurrenceCount = 10, SuccessCount = 10, LastSeen = daysAgo(38) },
                    new CandidatePattern { Id = "recovery_fresh_weak", Type = "recovery", TriggerTool = "sweep2", OccurrenceCount = 1, SuccessCount = 1, LastSeen = daysAgo(2) },
                }
            };
            // The file is written directly, so the cached copy must be cleared next or
            // DecayStalePatterns would work on what the process already held.
            File.WriteAllText(AppData("auto_patterns.json"), JsonConvert.SerializeObject(store));
            ForgetCached(typeof(AutoCaptureAnalyzer), "_cache");

            // Runs the decay that happens at start.
            AutoCaptureAnalyzer.DecayStalePatterns();

            var left = JObject.Parse(File.ReadAllText(AppData("auto_patterns.json")))["patterns"].ToDictionary(p => (string)p["id"]);
            // The weak, long-unseen pattern is deleted outright.
            Assert.False(left.ContainsKey("recovery_stale_weak"));
            // The strong one is kept, with its success_count lowered from 10.
            Assert.Equal(8, (int)left["recovery_stale_strong"]["success_count"]); // 8 days past the 30: two weeks' decay
            // A pattern seen two days ago is left as it was.
            Assert.Equal(1, (int)left["recovery_fresh_weak"]["success_count"]);
        }

        [Fact]
        public void ASkillThatKeepsFailingTheSameWayCarriesAWarning()
        {
            // Three runs of the mug_handle skill, each with add_cylinder succeeding and
            // boolean_difference failing with the same message.
            for (int run = 1; run <= 3; run++)
            {
                // Checked before the third run, so two identical failures produce no warning.
                if (run == 3) Assert.Null(SkillTracker.FormatWarnings("mug_handle"));
                var telemetry = new SessionTelemetry();
                telemetry.RecordToolCall("add_cylinder", true, null, null, skillMatched: "mug_handle");
                telemetry.RecordToolCall("boolean_difference", false, "Boolean difference failed", null, skillMatched: "mug_handle");
                telemetry.AnalyzeAndLearn();
            }

            var warning = SkillTracker.FormatWarnings("mug_handle");
            // The failure message is recorded under the category boolean_failed, and the warning
            // adds a common fix for that category.
            Assert.Contains("[WARNING: boolean_failed has occurred 3 times. Common fix: Verify objects overlap", warning);
            // Every run contained a failed call and none counts as a success: 0 of 3.
            Assert.Contains("0% success rate (0/3 runs)", warning);
            // The skill's stats are persisted to skill_stats.json.
            Assert.Contains("mug_handle", File.ReadAllText(AppData("skill_stats.json")));
        }

        [Fact]
        public void ATechniqueSavedWithSaveTechniqueIsMatchedByAMessageAndKeptOnDisk()
        {
            // The command is handled on Rhino's UI thread with a document open, created here when
            // none exists.
            RhinoApp.BecomeUiThread();
            if (RhinoDoc.ActiveDoc == null) RhinoDoc.Create(null);
            // The technique travels as a JSON string inside the technique_json parameter, as a
            // socket client would send it.
            var technique = new JObject
            {
                ["id"] = "rail_sweep_seam", ["name"] = "Rail sweep seam", ["category"] = "sweep",
                ["trigger_patterns"] = new JArray("two rails"), ["rules"] = new JArray("Align both rail seams first"),
            };
            var reply = JObject.Parse(CommandHandler.Handle(new JObject
            {
                ["command"] = "save_technique", ["params"] = new JObject { ["technique_json"] = technique.ToString() },
            }.ToString(), "mcp_socket"));
            Assert.True((bool)reply["success"], reply.ToString());

            // The trigger phrase "two rails" inside a longer message matches; a message without it
            // does not.
            Assert.Contains(TechniqueStore.Match("sweep the profile along two rails"), t => t.Id == "rail_sweep_seam");
            Assert.DoesNotContain(TechniqueStore.Match("make a box"), t => t.Id == "rail_sweep_seam");
            // Saved as techniques/<id>.json in the user's app-data folder.
            Assert.True(File.Exists(AppData(Path.Combine("techniques", "rail_sweep_seam.json"))));

            // Reloading from disk proves the technique survives a restart, not only the in-memory
            // list.
            TechniqueStore.Initialize(); // as at the next start: read back from the user folder
            Assert.Contains(TechniqueStore.Match("two rails please"), t => t.Name == "Rail sweep seam");

            // An id containing "../" is rejected, and no file appears one folder above techniques.
            var bad = JObject.Parse(CommandHandler.Handle(new JObject
            {
                ["command"] = "save_technique", ["params"] = new JObject { ["technique_json"] = "{\"id\":\"../escape\"}" },
            }.ToString(), "mcp_socket"));
            Assert.False((bool)bad["success"], bad.ToString());
            Assert.False(File.Exists(Path.Combine(TestEnvironment.AppDataDir, "escape.json")));
        }

        [Fact]
        public void RemoteTechniquesOverrideLocalOnesAndSupersededOrDeprecatedOnesAreDropped()
        {
            // Two local techniques that the remote list will replace or supersede.
            TechniqueStore.SaveUserTechnique(new Technique { Id = "fillet_order", Name = "Fillet order (local)", TriggerPatterns = { "fillet order" } });
            TechniqueStore.SaveUserTechnique(new Technique { Id = "old_chamfer", Name = "Old chamfer", TriggerPatterns = { "chamfer trick" } });
            // The remote list holds a newer fillet_order with the same id, new_chamfer that
            // supersedes old_chamfer, and a deprecated technique.
            var remote = new[]
            {
                new Technique { Id = "fillet_order", Name = "Fillet order (remote)", Version = 2, TriggerPatterns = { "fillet order" } },
                new Technique { Id = "new_chamfer", Name = "New chamfer", Supersedes = "old_chamfer", TriggerPatterns = { "chamfer trick" } },
                new Technique { Id = "retired_loft", Name = "Retired loft", DeprecatedAt = "2025-01-01", TriggerPatterns = { "retired loft" } },
            };
            Directory.CreateDirectory(AppData("remote"));
            // The remote cache file that Initialize reads alongside the local techniques.
            File.WriteAllText(AppData(Path.Combine("remote", "techniques.json")), JsonConvert.SerializeObject(remote));
            ForgetCached(typeof(RemoteSkillSync), "_fetched", false); // the remote cache is read once per start

            TechniqueStore.Initialize();

            // Single proves only one fillet_order is kept, and it is the remote one.
            Assert.Equal("Fillet order (remote)", Assert.Single(TechniqueStore.Match("fillet order")).Name);
            // old_chamfer shares the trigger but is superseded, so only new_chamfer matches.
            Assert.Equal("new_chamfer", Assert.Single(TechniqueStore.Match("the chamfer trick")).Id);
            // A deprecated technique is not matched even by its own trigger.
            Assert.Empty(TechniqueStore.Match("a retired loft"));
        }

        [Fact]
        public void TheContextBlockForAMessageCarriesItsLessonsCorrectionsAndTechniques()
        {
            RhinoApp.BecomeUiThread();
            if (RhinoDoc.ActiveDoc == null) RhinoDoc.Create(null);
            // Seeds a lesson, a correction and a technique, all tagged or triggered by "pipe", so
            // one message should pull in all three.
            LessonStore.Save("tip", "pipe rails", "Keep pipe rails free of kinks", new[] { "pipe" });
            CorrectionStore.AddOrUpdate(new Correction
            {
                Id = "corr_pipe_rail", TriggerTool = "pipe", TriggerError = "wrong_type", Confidence = 5,
                CorrectApproach = "Call join_curves before pipe", Tags = { "pipe" },
            });
            TechniqueStore.SaveUserTechnique(new Technique
            {
                Id = "pipe_radius_check", Name = "Pipe radius check", TriggerPatterns = { "pipe" }, Rules = { "Radius below the rail's bend radius" },
            });
            var context = new AIContext();

            // Builds the context block for the message from a scene snapshot captured just before.
            var block = context.BuildContextFromSnapshot(context.CaptureSceneSnapshot(), "pipe the handle rail");

            Assert.Contains("Keep pipe rails free of kinks", block);
            Assert.Contains("WARNING for pipe: Call join_curves before pipe", block);
            // A technique appears as a [TECHNIQUE: name] header, then a line of numbered rules.
            Assert.Contains("[TECHNIQUE: Pipe radius check]\nRules: (1) Radius below the rail's bend radius", block);
            // The last context snapshot records which correction ids were put into the block.
            Assert.Contains("corr_pipe_rail", context.GetLastContextSnapshot().MatchedCorrectionIds);

            var unrelated = context.BuildContextFromSnapshot(context.CaptureSceneSnapshot(), "what colour is the background");
            // For a message without "pipe", none of the three entries appears, checked
            // case-insensitively.
            Assert.DoesNotContain("pipe", unrelated, StringComparison.OrdinalIgnoreCase);

            // After a how-to question the scene's objects were not sent, so the next turn does not call them unchanged.
            var fresh = new AIContext();
            // A fresh context is used so no earlier turn affects the scene comparison.
            fresh.BuildContextFromSnapshot(fresh.CaptureSceneSnapshot(), "how do I pipe a rail?");
            Assert.DoesNotContain("Scene unchanged since last turn", fresh.BuildContextFromSnapshot(fresh.CaptureSceneSnapshot(), "pipe the handle rail"));
        }

        [Fact]
        public void McpSocketCallsAreLearnedFromWhenTheServerStops()
        {
            RhinoApp.BecomeUiThread();
            if (RhinoDoc.ActiveDoc == null) RhinoDoc.Create(null);
            // A server on a free port, so this test does not collide with another listener.
            var server = new SocketServer(McpSocketTests.FreePort());
            server.Start();
            try
            {
                // Start writes the token that the first message must carry.
                var token = File.ReadAllText(AppData("socket_token")).Trim();
                var replies = McpSocketTests.Pump(async () =>
                {
                    using var client = new TcpClient();
                    await client.ConnectAsync(IPAddress.Loopback, server.Port);
                    var s = client.GetStream();
                    await McpSocketTests.Ask(s, new JObject { ["auth"] = token });
                    // The order matters: the box is added, get_object_info on a random id fails,
                    // get_scene_info runs, then get_object_info on the box succeeds, a recovery
                    // through another tool.
                    var box = await McpSocketTests.Ask(s, JObject.Parse(@"{""command"":""add_box"",""params"":{""corner"":[0,0,0],""x"":1,""y"":1,""z"":1}}"));
                    var missing = await McpSocketTests.Ask(s, new JObject { ["command"] = "get_object_info", ["params"] = new JObject { ["id"] = Guid.NewGuid().ToString() } });
                    await McpSocketTests.Ask(s, JObject.Parse(@"{""command"":""get_scene_info"",""params"":{}}"));
                    var found = await McpSocketTests.Ask(s, new JObject { ["command"] = "get_object_info", ["params"] = new JObject { ["id"] = box["result"]["id"] } });
                    return new[] { missing, found };
                });
                Assert.False((bool)replies[0]["success"]);
                Assert.True((bool)replies[1]["success"], replies[1].ToString());
            }
            finally
            {
                server.Stop(); // flushes the MCP session learner
            }

            // Exactly one correction for get_object_info, with get_scene_info as its recovery
            // step.
            var learned = Assert.Single(CorrectionStore.GetAll(), c => c.TriggerTool == "get_object_info");
            Assert.Equal(new[] { "get_scene_info" }, learned.RecoverySteps);
            // The learner forgets what it analysed: flushing again does not count the same recovery twice.
            int confidence = learned.Confidence;
            // Flushing again must leave the confidence unchanged.
            McpSessionLearner.Flush();
            Assert.Equal(confidence, CorrectionStore.GetAll().Single(c => c.TriggerTool == "get_object_info").Confidence);
            // Telemetry is opt-in: with the default config the bridge opened no conversation for these calls.
            Assert.Null(McpTelemetryBridge.LastConversationId);
        }

        [Fact]
        public void TracesAreKeptOnlyWhenOptedInAndFeedbackUpdatesThem()
        {
            // A trace with a system prompt and one user message.
            var trace = new ConversationTrace { SystemPrompt = "system", Messages = new JArray(new JObject { ["role"] = "user", ["content"] = "make a mug" }) };
            // Opted out, nothing is captured and no id is returned.
            Assert.Null(new ConversationTracer(new AIConfig { TelemetryOptIn = false }, null).CaptureConversation(trace));

            var optedIn = new AIConfig { TelemetryOptIn = true, InstallationId = "tracer-test" };
            var id = new ConversationTracer(optedIn, null).CaptureConversation(trace);
            JObject Line() => Directory.GetFiles(AppData("traces"), "*.jsonl").SelectMany(File.ReadAllLines)
                .Select(JObject.Parse).Single(l => (string)l["conversation_id"] == id);
            Assert.Equal("make a mug", (string)Line()["messages"][0]["content"]);

            new ConversationTracer(optedIn, null).UpdateConversationFeedback(id, 2, "wrong_geometry", "no handle", new List<string> { "undo" });
            // The second update replaces the rating with 4 and the signals with the new list,
            // while a null category leaves "wrong_geometry" in place.
            new ConversationTracer(optedIn, null).UpdateConversationFeedback(id, 4, null, null, new List<string> { "rephrase", "undo" });
            var line = Line();
            Assert.Equal(4, (int)line["user_rating"]);
            Assert.Equal("wrong_geometry", (string)line["user_feedback"]["category"]);
            Assert.Equal(new[] { "rephrase", "undo" }, line["implicit_signals"].Values<string>());

            // An opted-out tracer's update changes nothing: the rating stays 4.
            new ConversationTracer(new AIConfig { TelemetryOptIn = false }, null).UpdateConversationFeedback(id, 1, null, null, null);
            Assert.Equal(4, (int)Line()["user_rating"]);
        }

        [Fact]
        public void TelemetrySendsAnonymisedTracesRatingsAndStatsWhereTheSettingPointsAndDeletesThemOnRequest()
        {
            // A local server that records the rows it receives per table.
            using var stub = new StandInServer("Telemetry/telemetry_rest.py");
            var config = new AIConfig
            {
                TelemetryOptIn = true, InstallationId = "telemetry-test", TelemetryLastSyncUtc = DateTime.UtcNow.ToString("o"),
                ProxyUrl = stub.BaseUrl + "/v1/chat",
            };
            using var client = new TelemetryClient(config);
            var tracer = new ConversationTracer(config, client);
            // Not pointed anywhere, the build's placeholder address gets nothing.
            tracer.CaptureConversation(new ConversationTrace { ConversationId = "placeholder" });
            // Before the telemetry address is set, neither the trace nor the stats are even
            // attempted.
            client.SubmitClientStats(ClientStatsBuilder.BuildSnapshot("1.2.3", "7.0"));
            Assert.Equal(0, client.GetQueueStats().Attempted);

            // Telemetry is pointed at the local server only inside try, and finally resets it so
            // later tests send nothing.
            TestEnvironment.PointTelemetryAt(stub.BaseUrl);
            try
            {
                // The trace holds an email address, a home-folder path and a key-like token, all
                // of which must be anonymised before sending.
                var id = tracer.CaptureConversation(new ConversationTrace
                {
                    Messages = new JArray(new JObject { ["role"] = "user", ["content"] = "mail jo@example.com the file /home/jo/mug.3dm" }),
                    ToolEvents = new List<ConversationToolEvent> { new ConversationToolEvent { ToolName = "add_box", ErrorMessage = "key sk-abcdef123456 refused" } },
                });
                tracer.UpdateConversationFeedback(id, 5, "great", null, null);
                LessonStore.Save("tip", "telemetry probe", "Counted in the client stats", new[] { "probe" });
                client.SubmitClientStats(ClientStatsBuilder.BuildSnapshot("1.2.3", "7.0"));

                // Two rows are expected: the trace and its rating, sent as a separate row whose id
                // ends in "_rating".
                var traces = stub.Rows("conversation_traces", 2);
                var row = traces.Single(r => (string)r["conversation_id"] == id);
                // Rows carry the installation hash, not the raw installation id.
                Assert.Equal(config.GetInstallationHash(), (string)row["installation_hash"]);
                // The email becomes <email> and the user folder <user>.
                Assert.Equal("mail <email> the file /home/<user>/mug.3dm", (string)row["messages"][0]["content"]);
                // The key-like token becomes <secret>.
                Assert.Equal("key <secret> refused", (string)row["tool_events"][0]["error_message"]);
                Assert.Equal(5, (int)traces.Single(r => (string)r["conversation_id"] == id + "_rating")["rating"]);
                var stats = stub.Rows("client_stats", 1)[0]["payload"];
                Assert.Equal("1.2.3", (string)stats["plugin_version"]);
                // The stats include lesson summaries, here the lesson saved just before.
                Assert.Contains(stats["lesson_summaries"], l => (string)l["trigger"] == "telemetry probe");

                var deleted = client.DeleteMyTelemetryAsync().GetAwaiter().GetResult();
                Assert.True(deleted.Success, deleted.Error);
                // Three records are deleted: the trace, the rating and the stats row.
                Assert.Equal(3, deleted.RecordsDeleted);

                // Opted out, nothing more is sent.
                config.TelemetryOptIn = false;
                client.SubmitConversationTrace(new ConversationTrace { ConversationId = "after-opt-out" });
                client.SubmitClientStats(ClientStatsBuilder.BuildSnapshot("1.2.3", "7.0"));
                // After opting out the attempt count stays at the three made before.
                Assert.Equal(3, client.GetQueueStats().Attempted);
            }
            finally { TestEnvironment.PointTelemetryAt(null); }
        }

        [Fact]
        public void OptedInMcpSessionInRhinoSendsItsTraceAndClientStatsWhereTheSettingPoints()
        {
            using var stub = new StandInServer("Telemetry/telemetry_rest.py");
            // Set before the Rhino session starts so that process sends to the local server, and
            // reset in finally even if starting fails.
            TestEnvironment.PointTelemetryAt(stub.BaseUrl);
            RhinoSession rhino;
            try { rhino = new RhinoSession(@"{""telemetry_opt_in"":true}"); }
            finally { TestEnvironment.PointTelemetryAt(null); }
            using (rhino)
            {
                // Waits for the plug-in's panels, then enables the MCP server and waits for its
                // port message before asking anything.
                rhino.WaitFor("Panels registered");
                rhino.Type("ElnerioMcp", "Enable");
                rhino.WaitFor("MCP server enabled on port ");
                // The next task's context marker ends the session before it: its trace is sent.
                rhino.AskMcp(@"{""command"":""add_box"",""params"":{""corner"":[0,0,0],""x"":1,""y"":1,""z"":1}}",
                    @"{""command"":""mcp_context_primed"",""params"":{}}");
                // Exactly one trace row, tagged mcp_session, with the box call as its first tool
                // event.
                var trace = Assert.Single(stub.Rows("conversation_traces", 1));
                Assert.Equal("mcp_session", (string)trace["mode_variant"]);
                Assert.Equal("add_box", (string)trace["tool_events"][0]["tool_name"]);

                rhino.Type("ElnerioMcp", "Disable"); // the session learner sends the client stats
                // Disabling the server sends one client stats row.
                Assert.Single(stub.Rows("client_stats", 1));
                rhino.Exit();
            }
        }
    }
}
