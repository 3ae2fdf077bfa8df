/*
 * Drives watch mode, lessons and user skills through tool calls, then checks the JSON each call
 * returns and the files written for sessions and skills. The tests share one collection, so they
 * run one after another. Each test uses a fresh random id or marker so that items left by earlier
 * runs do not match. In the watch test, the order of calls decides what its session analysis
 * contains.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RhinoElnerio.Tests
{
    /// <summary>Watch mode and its sessions, lessons and user skills, as an MCP client uses them.</summary>
    [Collection("Rhino")]
    public class WatchAndLearningToolTests
    {
        [Fact]
        public void WatchModeRecordsASessionThatIsListedAndExported()
        {
            var started = Tools.Call("start_watch_mode")["result"];
            Assert.Equal("started", (string)started["status"]);
            var session = (string)started["session_id"];
            // A second start while recording returns already_active rather than opening another
            // session.
            Assert.Equal("already_active", (string)Tools.Call("start_watch_mode")["result"]["status"]);
            Assert.Equal("active", (string)Tools.Call("get_watch_observations")["result"]["status"]);
            Tools.Call("add_box", @"{""corner"":[0,0,0],""x"":1,""y"":1,""z"":1}");
            // This id names no object, so the delete fails, and the sphere added next counts as
            // the recovery from it.
            Tools.Call("delete_object", @"{""id"":""00000000-0000-0000-0000-000000000001""}");
            Tools.Call("add_sphere", @"{""center"":[0,0,0],""radius"":1}");

            var stopped = Tools.Call("stop_watch_mode")["result"];
            Assert.Equal("stopped", (string)stopped["status"]);
            // Every call made during the session is recorded, with its outcome, for the skills built from it.
            var analysis = stopped["session_analysis"];
            // Five calls are recorded: only one of the two start calls is listed, and
            // stop_watch_mode itself is not.
            Assert.Equal(5, (int)analysis["tool_calls"]);
            Assert.Equal(new[] { "start_watch_mode:True", "get_watch_observations:True", "add_box:True", "delete_object:False", "add_sphere:True" },
                analysis["tool_sequence"].Select(t => (string)t["tool"] + ":" + (bool)t["success"]));
            // Index 2 is add_box, and its input keeps the arguments as sent, here x = 1.
            Assert.Equal(1.0, (double)analysis["tool_sequence"][2]["input"]["x"]);
            var recovery = analysis["error_recoveries"].Single();
            Assert.Equal("add_sphere", (string)recovery["recovery_call"]);
            Assert.StartsWith("Object not found", (string)recovery["failure_reason"]);
            Assert.True(File.Exists((string)stopped["transcript"]));
            Assert.True(File.Exists((string)stopped["exported_to"]));
            // Stopping again, or asking for observations after the stop, reports the idle state
            // instead of an error.
            Assert.Equal("already_stopped", (string)Tools.Call("stop_watch_mode")["result"]["status"]);
            Assert.Equal("inactive", (string)Tools.Call("get_watch_observations")["result"]["status"]);

            Assert.Contains(Tools.Call("list_sessions")["result"]["sessions"], s => (string)s["name"] == session);
            var exported = Tools.Call("export_session", $@"{{""session_id"":""{session}""}}");
            Assert.Equal(session, (string)exported["result"]["session_id"]);
            Assert.NotNull(exported["result"]["content"]);
            // A session id that points outside with ../ is answered as Session not found.
            Assert.Contains("Session not found", (string)Tools.Call("export_session", @"{""session_id"":""../config""}")["result"]["error"]);
        }

        [Fact]
        public void LessonsAreSavedMatchedByContextAndDeleted()
        {
            // A random six-character suffix keeps this trigger from matching lessons saved by
            // other runs.
            var marker = "gusset" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var saved = Tools.Call("save_lesson", $@"{{""content"":""Cap every {marker} extrusion"",""category"":""tip"",""trigger"":""{marker}"",""tags"":[""extrude_curve""]}}");
            var id = (string)saved["result"]["savedId"];

            // The context contains the marker, which is the lesson's trigger, so the lesson is
            // found.
            var found = Tools.Call("get_lessons", $@"{{""context"":""extrude a {marker} profile""}}")["result"]["lessons"];
            Assert.Contains(found, l => (string)l["id"] == id);

            Assert.True((bool)Tools.Call("delete_lesson", $@"{{""id"":""{id}""}}")["result"]["deleted"]);
            // Asking for all lessons shows the deleted id is gone entirely, not just unmatched.
            Assert.DoesNotContain(Tools.Call("get_lessons", @"{""all"":true}")["result"]["lessons"], l => (string)l["id"] == id);
        }

        [Fact]
        public void UserSkillsAreSavedListedExportedAndImported()
        {
            var skillId = "stair" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var skill = new JObject { ["id"] = skillId, ["name"] = "Stair", ["parameters"] = new JArray(), ["steps"] = JArray.Parse(@"[{""tool"":""add_box"",""args"":{}}]") };
            // skill_json is a string, so the skill is serialised once more inside the arguments
            // object.
            var saved = Tools.Call("save_user_skill", new JObject { ["skill_json"] = skill.ToString() }.ToString());
            Assert.True((bool)saved["success"], saved.ToString());
            Assert.Contains(Tools.Call("list_user_skills")["result"]["user_skills"], s => (string)s["id"] == skillId);
            Assert.Contains("Invalid JSON", (string)Tools.Call("save_user_skill", @"{""skill_json"":""not json""}")["result"]["error"]);

            var exported = (string)Tools.Call("export_skill", $@"{{""skill_id"":""{skillId}""}}")["result"]["destination"];
            Assert.Equal(skillId, (string)JObject.Parse(File.ReadAllText(exported))["id"]);
            var all = Tools.Call("export_skills")["result"];
            Assert.Contains(skillId, all["names"].Select(n => (string)n));

            // With the saved file removed, the skill can only be listed again if import_skill
            // copies it back from the exported file.
            File.Delete((string)saved["result"]["path"]);
            var imported = Tools.Call("import_skill", new JObject { ["source"] = exported }.ToString());
            Assert.True((bool)imported["success"], imported.ToString());
            Assert.Contains(Tools.Call("list_user_skills")["result"]["user_skills"], s => (string)s["id"] == skillId);
        }
    }
}
