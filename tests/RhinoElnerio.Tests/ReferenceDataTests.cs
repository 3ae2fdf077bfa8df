/*
 * Checks the tools that answer from bundled reference data: building codes, BIM element schemas
 * and API documentation. They are called through Tools.Call with serialized JObject arguments.
 * Call sends an empty object when no parameters are given, and AddBox creates an axis-aligned box
 * at the origin whose x, y and z sizes stand in for the width, depth and height that the code
 * checks measure. Several tests lay boxes of chosen sizes into the shared document and check which
 * rules pass or fail.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Xunit;

namespace RhinoElnerio.Tests
{
    /// <summary>Tools that answer from the reference data shipped under Resources/, called as an MCP client calls them.</summary>
    [Collection("Rhino")]
    public class ReferenceDataTests
    {
        /// <summary>
        /// A null parameters object is sent as {}, never as null.
        /// </summary>
        private static JObject Call(string command, JObject parameters = null) =>
            Tools.Call(command, (parameters ?? new JObject()).ToString());

        private static string AddBox(double x, double y, double z) =>
            Tools.Id(Call("add_box", new JObject { ["corner"] = new JArray(0, 0, 0), ["x"] = x, ["y"] = y, ["z"] = z }));

        [Fact]
        public void BuildingCodesAreListedLookedUpAndCheckedAgainstModelledGeometry()
        {
            var list = Call("list_building_codes");
            Assert.True((bool)list["success"], list.ToString());
            Assert.Contains("corridors", list["result"]["categories"].Select(c => (string)c["category"]));
            Assert.NotEmpty(list["result"]["sources"]);

            // A partial standard name finds the standard; values are in millimetres.
            var doors = Call("lookup_building_code", new JObject { ["category"] = "doors", ["standard"] = "ada" });
            // The partial name "ada" is resolved to the full standard key ada_accessible.
            Assert.Equal("ada_accessible", (string)doors["result"]["standard"]);
            Assert.Equal(815, (int)doors["result"]["data"]["clear_width"]["min"]);

            // Every category the lookup advertises answers with its own standards.
            var advertised = (string)AI.ToolDefinitions.GetAll().Single(t => (string)t["name"] == "lookup_building_code")["input_schema"]["properties"]["category"]["description"];
            // The advertised list is parsed from the description: the text after its first colon,
            // split at commas and trimmed. This relies on the description having that shape.
            foreach (var category in advertised.Split(':')[1].Split(',').Select(c => c.Trim()))
                Assert.Equal(category, (string)Call("lookup_building_code", new JObject { ["category"] = category })["result"]?["category"]);

            var stairs = Call("analyze_building_code", new JObject { ["section"] = "stairs" });
            Assert.Contains("headroom", stairs["result"]["keywords"].Values<string>());

            // A 1000 mm corridor is narrower than the 1118 mm commercial minimum; a 1200 mm one passes.
            string narrow = AddBox(1000, 10000, 2500), wide = AddBox(1200, 10000, 2500);
            var check = Call("validate_against_code", new JObject
            {
                ["object_ids"] = new JArray(narrow, wide), ["code_type"] = "corridors", ["standard"] = "commercial",
            });
            Assert.True((bool)check["success"], check.ToString());
            var results = check["result"]["results"];
            // Results come back in the order of object_ids, so index 0 is the narrow corridor.
            Assert.False((bool)results[0]["compliant"]);
            var violation = results[0]["violations"].Single();
            Assert.Equal("clear_width", (string)violation["rule"]);
            Assert.Equal(1118.0, (double)violation["required"]);
            Assert.Equal(1000.0, (double)violation["actual"]);
            Assert.True((bool)results[1]["compliant"], results[1].ToString());
            // A standard the category does not hold is refused, not checked against another one.
            Assert.False((bool)Call("validate_against_code", new JObject { ["object_ids"] = new JArray(narrow), ["code_type"] = "stairs", ["standard"] = "ada" })["success"]);

            // A door's clear width runs along its longer plan side, not through its thickness.
            var doorCheck = Call("validate_against_code", new JObject
            {
                ["object_ids"] = new JArray(AddBox(900, 100, 2100), AddBox(100, 700, 2100)), ["code_type"] = "doors", ["standard"] = "ada",
            })["result"]["results"];
            // 900 × 100: the longer plan side, 900, meets the 815 mm minimum.
            Assert.True((bool)doorCheck[0]["compliant"], doorCheck[0].ToString());
            // 100 × 700: the longer side is 700, under 815, so the violation reports 700 and not
            // the 100 mm thickness.
            Assert.Equal(700.0, (double)doorCheck[1]["violations"].Single()["actual"]);
        }

        [Fact]
        public void BimSchemasTypeObjectsAndFindThemAgain()
        {
            var schemas = Call("list_bim_schemas");
            Assert.True((bool)schemas["success"], schemas.ToString());
            var wall = schemas["result"]["schemas"].Single(s => (string)s["type"] == "wall");
            Assert.Contains("thickness (required)", wall["properties"].Values<string>());

            var id = AddBox(4000, 200, 2700);
            var set = Call("set_element_type", new JObject
            {
                ["id"] = id, ["element_type"] = "wall", ["properties"] = new JObject { ["thickness"] = 200, ["material"] = "concrete" },
            });
            Assert.True((bool)set["success"], set.ToString());
            // Properties are stored under keys that begin with this namespace.
            Assert.Equal("bim:wall:", (string)set["result"]["namespace"]);

            // A value outside the schema's list is refused and changes nothing.
            var refused = Call("set_element_type", new JObject
            {
                ["id"] = id, ["element_type"] = "wall", ["properties"] = new JObject { ["material"] = "cheese" },
            });
            Assert.False((bool)refused["success"]);
            // The message lists the schema's allowed values, with concrete first.
            Assert.Contains("Allowed: concrete", (string)refused["message"]);

            var get = Call("get_element_type", new JObject { ["id"] = id });
            Assert.Equal("wall", (string)get["result"]["type"]);
            // Properties come back as strings, so the number 200 reads as "200".
            Assert.Equal("200", (string)get["result"]["properties"]["thickness"]);
            Assert.Equal("concrete", (string)get["result"]["properties"]["material"]);

            // "Concrete" still finds the stored "concrete", so the value match ignores case.
            var found = Call("filter_by_element_type", new JObject { ["element_type"] = "wall", ["property"] = "material", ["value"] = "Concrete" });
            Assert.Contains(id, found["result"]["objects"].Select(o => (string)o["id"]));
        }

        [Fact]
        public void RhinoCommonDocsAnswerWithTheMethodSignature()
        {
            var reply = Call("lookup_rhinocommon_docs", new JObject { ["query"] = "CreateFromLoft" });
            Assert.True((bool)reply["success"], reply.ToString());
            var hit = reply["result"]["results"].Single();
            // The hit is the class, named by its full path, with one matching member in the list.
            Assert.Equal("Rhino.Geometry.Brep", (string)hit["fullPath"]);
            Assert.Equal("GeometryBase", (string)hit["inherits"]);
            Assert.Equal(
                "[static_methods] static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)",
                (string)hit["members"].Single());
        }

        [Fact]
        public void RhinoscriptsyntaxDocsAnswerByMethodAndByModule()
        {
            var method = Call("lookup_rhinoscriptsyntax_docs", new JObject { ["query"] = "AddSphere" });
            Assert.True((bool)method["success"], method.ToString());
            var hit = method["result"]["results"].Single();
            Assert.Equal("surface", (string)hit["category"]);
            // A method query returns its module's category along with the matching method line.
            Assert.StartsWith("AddSphere(center_or_plane, radius)", (string)hit["methods"].Single());

            // A module name returns the whole module.
            var module = Call("lookup_rhinoscriptsyntax_docs", new JObject { ["query"] = "Transform" });
            // A query matching a module name returns every method in that module, not only names
            // containing the query.
            var transformation = module["result"]["results"].Single(r => (string)r["category"] == "transformation");
            Assert.Contains(transformation["methods"].Values<string>(), m => m.StartsWith("XformTranslation(vector)"));
        }
    }
}
