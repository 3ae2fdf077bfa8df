using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Xunit;

namespace RhinoElnerio.Tests
{
    /// <summary>Calls a tool the way the socket does: CommandHandler.Handle on the UI thread, source "mcp_socket".</summary>
    internal static class Tools
    {
        internal static JObject Call(string command, string parameters = "{}", bool readOnly = false)
        {
            RhinoApp.BecomeUiThread();
            if (RhinoDoc.ActiveDoc == null) RhinoDoc.Create(null);
            var json = new JObject { ["command"] = command, ["params"] = JToken.Parse(parameters) }.ToString();
            return JObject.Parse(CommandHandler.Handle(json, "mcp_socket", readOnly));
        }

        internal static string Id(JObject reply)
        {
            Assert.True((bool)reply["success"], reply.ToString());
            return (string)reply["result"]["id"];
        }

        internal static bool Exists(string id) => RhinoDoc.ActiveDoc.Objects.FindId(Guid.Parse(id)) != null;
    }

    /// <summary>The dispatcher's own rules, before and around every tool.</summary>
    [Collection("Rhino")]
    public class CommandDispatcherTests
    {
        [Fact]
        public void ReadOnlyScopeRefusesWritingToolsAndStillAnswersInspection()
        {
            int before = Tools.Call("get_scene_info")["result"]["objects"].Count();

            var write = Tools.Call("add_point", @"{""location"":[1,2,3]}", readOnly: true);
            var read = Tools.Call("get_scene_info", "{}", readOnly: true);

            Assert.Equal("READ_ONLY_POLICY", (string)write["code"]);
            Assert.True((bool)read["success"], read.ToString());
            Assert.Equal(before, read["result"]["objects"].Count());
        }

        [Fact]
        public void FilterObjectsRefusesUnknownParametersWithASuggestion()
        {
            var selection = Tools.Call("filter_objects", @"{""selected"":true}");
            Assert.Equal("UNKNOWN_PARAMETER", (string)selection["errorCode"]);
            Assert.Equal("selected", (string)selection["invalidParameter"]);
            Assert.Contains("get_selected_objects", (string)selection["hint"]);

            var toolName = Tools.Call("filter_objects", @"{""add_box"":1}");
            Assert.Equal("UNKNOWN_PARAMETER", (string)toolName["errorCode"]);
            Assert.Contains("Call 'add_box' directly", (string)toolName["hint"]);

            Assert.True((bool)Tools.Call("filter_objects", @"{""type"":""point""}")["success"]);
        }

        [Fact]
        public void ParamsMustBeAnObjectAndClientPrefixesAreStripped()
        {
            var array = Tools.Call("add_point", "[1,2,3]");
            Assert.Equal("INVALID_PARAMS", (string)array["code"]);

            Assert.True(Tools.Exists(Tools.Id(Tools.Call("mcp__rhino__add_point", @"{""location"":[1,2,3]}"))));
            Assert.True(Tools.Exists(Tools.Id(Tools.Call("mcp_rhino_add_point", @"{""location"":[1,2,3]}"))));
        }

        [Fact]
        public void ScriptToolsRunOnlyWhileScriptExecutionIsEnabled()
        {
            var config = AI.AIConfig.Load();
            config.ScriptExecutionEnabled = false;
            config.Save();
            try
            {
                foreach (var tool in new[] { "execute_python", "run_command" })
                {
                    var refused = Tools.Call(tool, @"{""code"":""print(1)"",""command_string"":""_Line""}");
                    Assert.False((bool)refused["success"]);
                    Assert.Contains("Script execution is disabled", (string)refused["message"]);
                }
            }
            finally
            {
                config.ScriptExecutionEnabled = true;
                config.Save();
            }
            Assert.True((bool)Tools.Call("execute_python", @"{""code"":""print(1)""}")["success"]);
            Assert.Contains("forbidden pattern", (string)Tools.Call("run_command", @"{""command_string"":""_-RunPythonScript print(1)""}")["message"]);
        }

        [Fact]
        public void AWritingToolIsOneUndoStepAndAPlanIsOne()
        {
            var box = Tools.Id(Tools.Call("add_box", @"{""corner"":[0,0,0],""x"":1,""y"":1,""z"":1}"));
            Assert.True((bool)Tools.Call("undo")["success"]);
            Assert.False(Tools.Exists(box));
            Tools.Call("redo");
            Assert.True(Tools.Exists(box));

            var plan = Tools.Call("execute_plan", @"{""plan"":{""steps"":[
                {""tool"":""add_point"",""args"":{""location"":[7,7,7]}},{""tool"":""add_point"",""args"":{""location"":[8,8,8]}}]}}");
            var ids = plan["result"]["object_ids"].Select(t => (string)t).ToList();
            Assert.Equal(2, ids.Count);
            Tools.Call("undo");
            Assert.DoesNotContain(ids, Tools.Exists);
            Assert.True(Tools.Exists(box));
        }
    }
}
