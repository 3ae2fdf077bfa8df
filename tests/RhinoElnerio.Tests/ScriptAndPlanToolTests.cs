using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace RhinoElnerio.Tests
{
    /// <summary>execute_python (validator, then python3 through PythonScript) and execute_plan (PlanExecutor).</summary>
    [Collection("Rhino")]
    public class ScriptAndPlanToolTests
    {
        private static JObject Plan(string steps) => Tools.Call("execute_plan", @"{""plan"":{""steps"":" + steps + "}}");

        [Fact]
        public void ExecutePythonRunsTheScriptAndReturnsItsPrintsAndResult()
        {
            var reply = Tools.Call("execute_python", @"{""code"":""import math\nprint('side', 4)\n__result__ = {'root': math.sqrt(16)}""}");
            Assert.True((bool)reply["success"], reply.ToString());
            Assert.Equal("side 4", (string)reply["result"]["logs"]);
            Assert.Equal(4.0, (double)reply["result"]["result"]["root"]);

            var raised = Tools.Call("execute_python", @"{""code"":""raise ValueError('bad width')""}");
            Assert.Equal("SCRIPT_FAILED", (string)raised["errorCode"]);
            Assert.Contains("ValueError: bad width", (string)raised["message"]);
        }

        [Fact]
        public void ExecutePythonRefusesSandboxViolationsAndMissingImportsBeforeRunning()
        {
            foreach (var code in new[] { @"import os\nos.system('ls')", @"f = open('/etc/passwd')", @"import System\nSystem.IO.File.ReadAllText('x')" })
            {
                var reply = Tools.Call("execute_python", new JObject { ["code"] = JToken.Parse("\"" + code + "\"") }.ToString());
                Assert.Equal("SANDBOX_VIOLATION", (string)reply["errorCode"]);
                Assert.Equal("sandbox_violation", (string)reply["errorClass"]);
            }

            var missing = Tools.Call("execute_python", @"{""code"":""x = rs.AddPoint(0,0,0)""}");
            Assert.Equal("MISSING_IMPORT", (string)missing["errorCode"]);
            Assert.Contains("import rhinoscriptsyntax as rs", (string)missing["message"]);
        }

        [Fact]
        public void PlanStepsReferToEarlierStepsAndLoopsCountTheirVariable()
        {
            var plan = Plan(@"[
                {""id"":""box"",""tool"":""add_box"",""args"":{""corner"":[0,0,0],""x"":1,""y"":1,""z"":1}},
                {""id"":""move"",""tool"":""move_object"",""args"":{""id"":""$box.id"",""translation"":[5,0,0]}},
                {""loop"":{""from"":0,""to"":3,""var"":""i""},""steps"":[{""tool"":""add_point"",""args"":{""location"":[""$loop.i * 2"",0,0]}}]}]");
            Assert.True((bool)plan["success"], plan.ToString());
            var ids = plan["result"]["object_ids"].Select(t => System.Guid.Parse((string)t)).ToList();
            Assert.Equal(4, ids.Count);

            var box = RhinoDoc.ActiveDoc.Objects.FindId(ids[0]).Geometry.GetBoundingBox(true);
            Assert.Equal(5, box.Min.X, 6);
            var xs = ids.Skip(1).Select(id => ((Point)RhinoDoc.ActiveDoc.Objects.FindId(id).Geometry).Location.X);
            Assert.Equal(new[] { 0.0, 2.0, 4.0 }, xs);

            // A whole-string reference passes the earlier step's value itself; a condition reads the loop variable.
            var refs = Plan(@"[
                {""id"":""b"",""tool"":""add_box"",""args"":{""corner"":[0,0,0],""x"":1,""y"":2,""z"":3}},
                {""id"":""bb"",""tool"":""get_bounding_box"",""args"":{""id"":""$b.id""}},
                {""tool"":""add_point"",""args"":{""location"":""$bb.max""}},
                {""loop"":{""from"":0,""to"":3,""var"":""i""},""steps"":[{""if"":""$loop.i >= 1"",""then"":[{""tool"":""add_point"",""args"":{""location"":[""$loop.i"",9,9]}}]}]}]");
            Assert.True((bool)refs["success"], refs.ToString());
            var pts = refs["result"]["object_ids"].Skip(1).Select(t => ((Point)RhinoDoc.ActiveDoc.Objects.FindId(System.Guid.Parse((string)t)).Geometry).Location).ToList();
            Assert.Equal(new Point3d(1, 2, 3), pts[0]);
            Assert.Equal(new[] { 1.0, 2.0 }, pts.Skip(1).Select(pt => pt.X));
        }

        [Fact]
        public void AFailingStepIsReportedWithItsErrorAndStopHaltsThePlan()
        {
            const string missing = "00000000-0000-0000-0000-000000000001";
            var carryOn = Plan(@"[{""id"":""m"",""tool"":""move_object"",""args"":{""id"":""" + missing + @""",""translation"":[1,0,0]}},
                {""id"":""p"",""tool"":""add_point"",""args"":{""location"":[9,9,9]}}]");
            Assert.Equal("partial", (string)carryOn["outcome"]);
            Assert.Equal(1, (int)carryOn["result"]["steps_failed"]);
            Assert.Contains("Object not found", (string)carryOn["result"]["steps"][0]["error"]);
            Assert.True((bool)carryOn["result"]["steps"][1]["success"]);

            var stop = Plan(@"[{""id"":""m"",""tool"":""move_object"",""on_error"":""stop"",""args"":{""id"":""" + missing + @""",""translation"":[1,0,0]}},
                {""id"":""p"",""tool"":""add_point"",""args"":{""location"":[9,9,9]}}]");
            Assert.DoesNotContain(stop["result"]["steps"], s => (string)s["step"] == "p");
            Assert.Contains("Object not found", (string)stop["result"]["steps"].Last()["error"]);

            var unresolved = Plan(@"[{""id"":""q"",""tool"":""get_bounding_box"",""args"":{""id"":""$nope.id""}}]");
            Assert.Contains("step 'nope' not found", (string)unresolved["result"]["steps"][0]["error"]);
        }

        [Fact]
        public void PlansStopAtFiftyStepsAndRefuseScriptTools()
        {
            var tooLong = Plan(@"[{""loop"":{""from"":0,""to"":60},""steps"":[{""tool"":""get_scene_info"",""args"":{}}]}]");
            Assert.Equal(50, (int)tooLong["result"]["steps_succeeded"]);
            Assert.Contains("step limit exceeded (max 50)", (string)tooLong["result"]["steps"].Last()["error"]);

            var script = Plan(@"[{""tool"":""execute_python"",""args"":{""code"":""print(1)""}}]");
            Assert.Contains("not allowed in plans", (string)script["result"]["steps"].Last()["error"]);
        }
    }
}
