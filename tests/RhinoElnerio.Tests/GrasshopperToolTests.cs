/*
 * Exercises the Grasshopper tools end to end through Tools.Call, which takes a tool name and a
 * JSON argument string and returns a JObject whose "success" and "result" fields the tests read.
 * Each test first creates a definition, keeps the definition_id from the reply, and passes it to
 * every later call, so each later call depends on that first one. Two helpers read replies back:
 * Panel takes the first value of the output nicknamed "out", and Wires flattens the definition's
 * connections into "from>to.port" strings so wiring can be compared as plain arrays.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RhinoElnerio.Tests
{
    /// <summary>Building, solving and editing a Grasshopper definition through the GH tools.</summary>
    [Collection("Rhino")]
    public class GrasshopperToolTests
    {
        /// <summary>
        /// Single throws when no output, or more than one, carries the nickname "out", so a missing
        /// or duplicated panel fails the test here; only the first entry of its values is read.
        /// </summary>
        private static string Panel(JObject reply) =>
            (string)reply["result"]["outputs"].Single(o => (string)o["nickname"] == "out")["values"][0];

        /// <summary>
        /// Maps each connection in get_gh_definition_state's reply to a string such as "a&gt;sum.A"
        /// (slider a into input A of sum); the array keeps the reply's order, which the exact-array
        /// assertions depend on.
        /// </summary>
        private static string[] Wires(string def) =>
            Tools.Call("get_gh_definition_state", $@"{{""definition_id"":""{def}""}}")["result"]["connections"]
                .Select(c => (string)c["from"] + ">" + (string)c["to"] + "." + (string)c["to_port"]).ToArray();

        [Fact]
        public void SlidersWiredIntoAnAdditionSolveAndAnswerEdits()
        {
            // The ids 1 to 4 exist only inside this request, to tie connections to additions;
            // later calls address components by nickname. Slider defaults 3 and 4 should reach the
            // panel as 7.
            var created = Tools.Call("create_grasshopper_definition_from_json", @"{""additions"":[
                {""name"":""Number Slider"",""id"":1,""min"":0,""max"":10,""default"":3,""nickname"":""a""},
                {""name"":""Number Slider"",""id"":2,""min"":0,""max"":10,""default"":4,""nickname"":""b""},
                {""name"":""Addition"",""id"":3,""nickname"":""sum""},
                {""name"":""Panel"",""id"":4,""nickname"":""out""}],
              ""connections"":[
                {""from"":{""id"":1,""param"":""output""},""to"":{""id"":3,""param"":""A""}},
                {""from"":{""id"":2,""param"":""output""},""to"":{""id"":3,""param"":""B""}},
                {""from"":{""id"":3,""param"":""Result""},""to"":{""id"":4,""param"":""input""}}]}");
            Assert.True((bool)created["success"], created.ToString());
            // Three wires: a into A, b into B, and sum's Result into the panel's input.
            Assert.Equal(3, (int)created["result"]["wires_added"]);
            var def = (string)created["result"]["definition_id"];

            // Before any edit the panel shows 3 + 4 = 7, returned as the string "7".
            Assert.Equal("7", Panel(Tools.Call("get_grasshopper_outputs", $@"{{""definition_id"":""{def}""}}")));

            // component_name takes the nickname "a"; with run_after true the definition is solved
            // straight away, which the "solved" flag reports.
            var set = Tools.Call("set_grasshopper_input", $@"{{""definition_id"":""{def}"",""component_name"":""a"",""value"":""7"",""run_after"":true}}");
            Assert.True((bool)set["result"]["solved"]);
            // With a at 7 the sum is 7 + 4 = 11.
            Assert.Equal("11", Panel(Tools.Call("get_grasshopper_outputs", $@"{{""definition_id"":""{def}""}}")));

            // 70 is above the slider's max of 10, so the value is held at 10 and reported in
            // clip_warning rather than failing the call.
            var clamped = Tools.Call("set_grasshopper_input", $@"{{""definition_id"":""{def}"",""component_name"":""a"",""value"":""70"",""run_after"":true}}");
            Assert.Contains("clamped to 10", (string)clamped["result"]["clip_warning"]);
            // The sum becomes 10 + 4 = 14, read from run_grasshopper_definition's reply, whose
            // outputs have the same shape Panel reads.
            Assert.Equal("14", Panel(Tools.Call("run_grasshopper_definition", $@"{{""definition_id"":""{def}""}}")));
        }

        [Fact]
        public void GeneratedDefinitionIsBuiltWithItsWires()
        {
            // generate_gh_definition names components and wires them by nickname, with no numeric
            // ids and no slider ranges.
            var generated = Tools.Call("generate_gh_definition", @"{""components"":[
                {""name"":""Number Slider"",""nickname"":""a""},{""name"":""Number Slider"",""nickname"":""b""},{""name"":""Addition"",""nickname"":""sum""}],
              ""connections"":[{""from_component"":""a"",""from_param"":""output"",""to_component"":""sum"",""to_param"":""A""},
                               {""from_component"":""b"",""from_param"":""output"",""to_component"":""sum"",""to_param"":""B""}]}");
            Assert.True((bool)generated["success"], generated.ToString());
            // Here the definition id sits one level deeper, under result.result, than in
            // create_grasshopper_definition_from_json's reply.
            Assert.Equal(new[] { "a>sum.A", "b>sum.B" }, Wires((string)generated["result"]["result"]["definition_id"]));
        }

        [Fact]
        public void WiresAreDisconnectedReconnectedAndComponentsRemoved()
        {
            // Same sliders and addition as the first test, without ranges or a panel; only the
            // definition_id is kept.
            var def = (string)Tools.Call("create_grasshopper_definition_from_json", @"{""additions"":[
                {""name"":""Number Slider"",""id"":1,""nickname"":""a""},{""name"":""Number Slider"",""id"":2,""nickname"":""b""},
                {""name"":""Addition"",""id"":3,""nickname"":""sum""}],
              ""connections"":[{""from"":{""id"":1,""param"":""output""},""to"":{""id"":3,""param"":""A""}},
                               {""from"":{""id"":2,""param"":""output""},""to"":{""id"":3,""param"":""B""}}]}")["result"]["definition_id"];
            // One wire, named by nicknames rather than ids, used for both the disconnect and the
            // reconnect so both calls name the same wire.
            const string bToSum = @"[{""from"":{""nickname"":""b"",""param"":""output""},""to"":{""nickname"":""sum"",""param"":""B""}}]";

            // Exactly one connection is removed, leaving only a's wire.
            var cut = Tools.Call("disconnect_gh_components", $@"{{""definition_id"":""{def}"",""connections"":{bToSum}}}");
            Assert.Equal(1, (int)cut["result"]["connections_removed"]);
            Assert.Equal(new[] { "a>sum.A" }, Wires(def));

            Tools.Call("connect_gh_components", $@"{{""definition_id"":""{def}"",""connections"":{bToSum}}}");
            // Contains rather than Equal, so the order of wires after the reconnect is not pinned.
            Assert.Contains("b>sum.B", Wires(def));

            // Nicknames are advertised as strings, the form the tool reads.
            var schema = AI.ToolDefinitions.GetAll().Single(t => (string)t["name"] == "remove_gh_components")["input_schema"];
            Assert.Equal("string", (string)schema["properties"]["nicknames"]["items"]["type"]);
            // Removing the nickname "b" reports one component removed.
            Assert.Equal(1, (int)Tools.Call("remove_gh_components", $@"{{""definition_id"":""{def}"",""nicknames"":[""b""]}}")["result"]["removed"]);
            var state = Tools.Call("get_gh_definition_state", $@"{{""definition_id"":""{def}""}}")["result"];
            // Three components become two, and b's wire goes with its slider, leaving only
            // a>sum.A.
            Assert.Equal(2, (int)state["component_count"]);
            Assert.Equal(new[] { "a>sum.A" }, Wires(def));
        }
    }
}
