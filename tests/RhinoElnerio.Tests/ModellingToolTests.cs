/*
 * Calls modelling tools by name through Tools.Call, passing JSON argument strings in the form an
 * MCP client sends, and checks both the replies and the active document. Each test chains tools,
 * feeding ids from one reply into the next call. Coords rounds returned coordinates to six places
 * so exact array comparisons hold despite floating-point noise. Objects accumulate in the shared
 * document across tests, so layer, group, block and view names get random suffixes. Tests that
 * change the current layer, the selection or the construction plane set them back before ending.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino;
using Xunit;

namespace RhinoElnerio.Tests
{
    /// <summary>One job per tool family, called as an MCP client calls it.</summary>
    [Collection("Rhino")]
    public class ModellingToolTests
    {
        /// <summary>
        /// Rounding to six decimals lets values such as 1.9999999999 from a rotation compare equal
        /// to 2.
        /// </summary>
        private static double[] Coords(JToken t) => t.Select(v => Math.Round((double)v, 6)).ToArray();
        /// <summary>
        /// Returns the result object, which holds "min" and "max" corner arrays for the given id.
        /// </summary>
        private static JToken BoxOf(string id) => Tools.Call("get_bounding_box", $@"{{""id"":""{id}""}}")["result"];
        private static RhinoDoc Doc => RhinoDoc.ActiveDoc;

        [Fact]
        public void CurvesAreDividedEvaluatedAndSplit()
        {
            var line = Tools.Id(Tools.Call("add_line", @"{""from"":[0,0,0],""to"":[10,0,0]}"));
            // Dividing into 4 segments yields 5 points, both ends included, spaced 2.5 apart along
            // the 10-unit line.
            var points = Tools.Call("divide_curve", $@"{{""id"":""{line}"",""count"":4}}")["result"]["points"];
            Assert.Equal(new[] { 0.0, 2.5, 5, 7.5, 10 }, points.Select(p => (double)p[0]));
            // Here t is a fraction along the curve: 0.25 on the 0–10 line lands at x = 2.5.
            Assert.Equal(new[] { 2.5, 0, 0 }, Coords(Tools.Call("evaluate_curve_at", $@"{{""id"":""{line}"",""t"":0.25}}")["result"]["point"]));

            var split = Tools.Call("split_curve_at_parameter", $@"{{""id"":""{line}"",""t"":0.5}}");
            // Splitting at the midpoint returns the ids of the two new pieces, and both must be in
            // the document.
            var pieces = split["result"]["ids"].Select(t => (string)t).ToList();
            Assert.Equal(2, pieces.Count);
            Assert.All(pieces, id => Assert.True(Tools.Exists(id)));

            // Two skew lines are nearest where one passes over the other, one unit apart.
            var a = Tools.Id(Tools.Call("add_line", @"{""from"":[0,0,0],""to"":[10,0,0]}"));
            var b = Tools.Id(Tools.Call("add_line", @"{""from"":[0,5,1],""to"":[10,-5,1]}"));
            // Line b runs from y=5 to y=-5 at height 1 and crosses over line a at x=5, so the
            // closest gap is the height difference of 1.
            Assert.Equal(1.0, (double)Tools.Call("distance_between", $@"{{""id_a"":""{a}"",""id_b"":""{b}""}}")["result"]["distance"], 6);

            // A line parallel to the axis revolves into a cylinder.
            var wall = Tools.Id(Tools.Call("add_line", @"{""from"":[2,0,0],""to"":[2,0,5]}"));
            var revolved = Tools.Call("revolve", $@"{{""profile_id"":""{wall}"",""axis_start"":[0,0,0],""axis_end"":[0,0,1]}}");
            // The new id sits at result.result; the ?[] lets a failed reply reach the assertion as
            // null, with the reply text as message, instead of throwing.
            Assert.True(Tools.Exists((string)revolved["result"]?["result"]), revolved.ToString());

            // A fillet replaces the two curves it trims.
            var la = Tools.Id(Tools.Call("add_line", @"{""from"":[0,0,0],""to"":[10,0,0]}"));
            var lb = Tools.Id(Tools.Call("add_line", @"{""from"":[10,0,0],""to"":[10,10,0]}"));
            // The two lines meet at (10,0,0), and the fillet of radius 1 goes into that corner.
            Assert.True((bool)Tools.Call("fillet_curves", $@"{{""id_a"":""{la}"",""id_b"":""{lb}"",""radius"":1}}")["success"]);
            Assert.False(Tools.Exists(la));

            // A room boundary is closed; an extrusion answers with its own id and keeps the curve's shape.
            var room = Tools.Id(Tools.Call("add_room_boundary", @"{""points"":[[0,0,0],[4,0,0],[4,3,0],[0,3,0]]}"));
            // The four corners are given without repeating the first, yet the boundary reports
            // itself closed.
            Assert.True((bool)Tools.Call("get_object_info", $@"{{""id"":""{room}""}}")["result"]["is_closed"]);
            var rect = Tools.Id(Tools.Call("add_polyline", @"{""points"":[[0,0,0],[4,0,0],[4,1,0],[0,1,0],[0,0,0]]}"));
            var ext = Tools.Id(Tools.Call("create_extrusion", $@"{{""curve_id"":""{rect}"",""distance"":5}}"));
            Assert.NotEqual(rect, ext);
            // The profile is 4 by 1 in plan and extruded 5 upward, so the solid's maximum y stays
            // at 1.
            Assert.Equal(1.0, (double)BoxOf(ext)["max"][1], 6);
        }

        [Fact]
        public void TransformsMoveRotateScaleMirrorAndApplyAMatrix()
        {
            var box = Tools.Id(Tools.Call("add_box", @"{""corner"":[0,0,0],""x"":2,""y"":2,""z"":2}"));
            Tools.Call("move_object", $@"{{""id"":""{box}"",""translation"":[10,0,0]}}");
            // The 2-unit cube moved by 10 in x now spans x 10..12, y 0..2, z 0..2.
            Assert.Equal(new[] { 10.0, 0, 0 }, Coords(BoxOf(box)["min"]));

            Tools.Call("rotate_object", $@"{{""id"":""{box}"",""angle"":90,""center"":[0,0,0],""axis"":[0,0,1]}}");
            // Rotating 90° about world z maps (x,y) to (-y,x): x 10..12 becomes y 10..12, and y
            // 0..2 becomes x -2..0.
            Assert.Equal(new[] { -2.0, 10, 0 }, Coords(BoxOf(box)["min"]));

            Tools.Call("scale_object", $@"{{""id"":""{box}"",""origin"":[0,0,0],""x"":2,""y"":1,""z"":1}}");
            // Scaling x by 2 about the origin stretches -2..0 to -4..0, leaving y and z alone.
            Assert.Equal(new[] { -4.0, 10, 0 }, Coords(BoxOf(box)["min"]));

            Tools.Call("mirror_object", $@"{{""id"":""{box}"",""plane_origin"":[0,0,0],""plane_normal"":[1,0,0]}}");
            // Mirroring in the plane x=0 turns x -4..0 into 0..4, so the max corner becomes
            // (4,12,2).
            Assert.Equal(new[] { 4.0, 12, 2 }, Coords(BoxOf(box)["max"]));

            // The advertised form: 16 numbers, row by row (a translation by 1,2,3).
            var applied = Tools.Call("apply_transform", $@"{{""ids"":[""{box}""],""matrix"":[1,0,0,1, 0,1,0,2, 0,0,1,3, 0,0,0,1]}}");
            Assert.True((bool)applied["success"], applied.ToString());
            // The fourth column of the first three rows holds the translation, moving min from
            // (0,10,0) to (1,12,3).
            Assert.Equal(new[] { 1.0, 12, 3 }, Coords(BoxOf(box)["min"]));

            // Boxes that do not meet have no intersection, and both stay.
            var a = Tools.Id(Tools.Call("add_box", @"{""corner"":[0,0,0],""x"":2,""y"":2,""z"":2}"));
            // Box b spans -2.3..-0.3 in x and y, so it never overlaps box a's 0..2.
            var b = Tools.Id(Tools.Call("add_box", @"{""corner"":[-2.3,-2.3,0],""x"":2,""y"":2,""z"":2}"));
            var apart = Tools.Call("boolean_intersection", $@"{{""first_set"":[""{a}""],""second_set"":[""{b}""]}}");
            Assert.False((bool)apart["success"], apart.ToString());
            // A failed intersection leaves both inputs in the document.
            Assert.True(Tools.Exists(a) && Tools.Exists(b));
        }

        [Fact]
        public void NewObjectsLandOnTheCurrentLayerAndTakeAMaterial()
        {
            // The random suffix keeps the name from colliding with layers left in the shared
            // document by other runs.
            var layer = "Walls-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Assert.True((bool)Tools.Call("add_layer", $@"{{""name"":""{layer}"",""color"":[255,0,0]}}")["success"]);
            Assert.True((bool)Tools.Call("set_current_layer", $@"{{""name"":""{layer}""}}")["success"]);
            var point = Tools.Id(Tools.Call("add_point", @"{""location"":[1,1,1]}"));
            var obj = Doc.Objects.FindId(Guid.Parse(point));
            // The point was created without naming a layer, so it lands on whichever layer is
            // current.
            Assert.Equal(layer, Doc.Layers[obj.Attributes.LayerIndex].Name);
            // Deleting fails while the layer is current and still holds the point.
            Assert.False((bool)Tools.Call("delete_layer", $@"{{""name"":""{layer}""}}")["success"]);
            // Later tests would otherwise put new objects on this layer.
            Tools.Call("set_current_layer", @"{""name"":""Default""}");

            // Tool errors here use the camelCase key errorCode, unlike the socket's error_code.
            Assert.Equal("OBJECT_NOT_FOUND", (string)Tools.Call("set_current_layer", @"{""name"":""No such layer""}")["errorCode"]);

            var colored = Tools.Call("set_material_color", $@"{{""id"":""{point}"",""color"":[10,20,30]}}");
            Assert.True((bool)colored["success"], colored.ToString());
            // The reply gives an index into the document's material table, not the material
            // itself.
            var material = Doc.Materials[(int)colored["result"]["materialIndex"]];
            // Compared through ToArgb, since Color equality also depends on whether a color was
            // named.
            Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), material.DiffuseColor.ToArgb());
        }

        [Fact]
        public void GroupsUserTextAndSelectionFollowTheObjects()
        {
            var a = Tools.Id(Tools.Call("add_point", @"{""location"":[0,0,0]}"));
            var b = Tools.Id(Tools.Call("add_point", @"{""location"":[1,0,0]}"));
            var name = "G-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Tools.Call("create_group", $@"{{""ids"":[""{a}"",""{b}""],""name"":""{name}""}}");
            var group = Tools.Call("list_groups")["result"]["groups"].Single(g => (string)g["name"] == name);
            // Both lists are sorted, because the group's member order is not part of the check.
            Assert.Equal(new[] { a, b }.OrderBy(s => s), group["objects"].Select(t => (string)t).OrderBy(s => s));
            // Leaving a second group keeps the first; a name in use makes no new group.
            Tools.Call("create_group", $@"{{""ids"":[""{a}""],""name"":""{name}-2""}}");
            Tools.Call("remove_from_group", $@"{{""group_name"":""{name}-2"",""object_id"":""{a}""}}");
            Assert.Contains(a, Tools.Call("list_groups")["result"]["groups"].Single(g => (string)g["name"] == name)["objects"].Select(t => (string)t));
            // The name is already taken by the first group, so creating another group under it
            // fails.
            Assert.False((bool)Tools.Call("create_group", $@"{{""ids"":[""{b}""],""name"":""{name}""}}")["success"]);

            Tools.Call("set_user_text", $@"{{""id"":""{a}"",""key"":""role"",""value"":""column""}}");
            Assert.Equal("column", (string)Tools.Call("get_user_text", $@"{{""id"":""{a}"",""key"":""role""}}")["result"]["value"]);

            // Clears any selection left by earlier calls so that only b is expected afterwards.
            Tools.Call("deselect_all");
            Tools.Call("select_objects", $@"{{""ids"":[""{b}""]}}");
            var selected = Tools.Call("get_selected_objects")["result"]["objects"];
            Assert.Equal(new[] { b }, selected.Select(o => (string)o["Id"]));
            Tools.Call("deselect_all");
            Assert.Empty(Tools.Call("get_selected_objects")["result"]["objects"]);

            // One id given as a plain string; a name passed on to another object still finds it after the first is deleted.
            Tools.Call("select_objects", $@"{{""ids"":""{b}""}}");
            // ids accepts a single string as well as an array.
            Assert.Equal(new[] { b }, Tools.Call("get_selected_objects")["result"]["objects"].Select(o => (string)o["Id"]));
            Tools.Call("deselect_all");
            Tools.Call("set_object_name", $@"{{""id"":""{a}"",""name"":""{name}-p""}}");
            Tools.Call("set_object_name", $@"{{""id"":""{b}"",""name"":""{name}-p""}}");
            Tools.Call("delete_object", $@"{{""id"":""{a}""}}");
            // Both points share the name, and a is gone, so looking up the name must select b
            // alone.
            Tools.Call("select_objects", $@"{{""ids"":[""{name}-p""]}}");
            Assert.Equal(new[] { b }, Tools.Call("get_selected_objects")["result"]["objects"].Select(o => (string)o["Id"]));
            Tools.Call("deselect_all");
        }

        [Fact]
        public void AnnotationsAndBlocksAreAddedAndInserted()
        {
            var text = Tools.Id(Tools.Call("add_text", @"{""text"":""Level 1"",""point"":[0,0,0],""height"":2}"));
            // Text objects report the type "Annotation".
            Assert.Equal("Annotation", (string)Tools.Call("get_object_info", $@"{{""id"":""{text}""}}")["result"]["type"]);
            Assert.True(Tools.Exists(Tools.Id(Tools.Call("add_linear_dimension", @"{""start"":[0,0,0],""end"":[4,0,0],""offset"":1}"))));

            var part = Tools.Id(Tools.Call("add_point", @"{""location"":[1,1,1]}"));
            var block = "Blk-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Assert.True((bool)Tools.Call("create_block_definition", $@"{{""name"":""{block}"",""object_ids"":[""{part}""],""base_point"":[0,0,0]}}")["success"]);
            Assert.Contains(Tools.Call("get_block_definitions")["result"]["definitions"], d => (string)d["name"] == block);
            // Inserting needs only the definition name, a point and a scale; the reply's id must
            // exist in the document.
            Assert.True(Tools.Exists(Tools.Id(Tools.Call("insert_block", $@"{{""definition_name"":""{block}"",""point"":[5,5,0],""scale"":2}}"))));
            Assert.Equal("OBJECT_NOT_FOUND", (string)Tools.Call("insert_block", @"{""definition_name"":""No such block"",""point"":[0,0,0]}")["errorCode"]);
        }

        [Fact]
        public void ViewportCaptureGivesAPngAndIsRateLimitedNamedViewsRestore()
        {
            // The reply carries the image as base64, decoded and opened below to check it is 64 by
            // 48.
            var capture = Tools.Call("capture_viewport_image", @"{""width"":64,""height"":48}");
            Assert.True((bool)capture["success"], capture.ToString());
            using (var image = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)capture["result"]["base64"]))))
                Assert.Equal(new Size(64, 48), image.Size);
            var again = Tools.Call("capture_viewport_image", @"{""width"":64,""height"":48}");
            // A second capture straight after the first is refused with the error class
            // "viewport_rate_limit" and a retry delay of 5 seconds.
            Assert.Equal("viewport_rate_limit", (string)again["errorClass"]);
            Assert.Equal(5.0, (double)again["retryAfterSeconds"]);

            var name = "V-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The camera before any change, rounded, is what the named view must bring back.
            var saved = Coords(Tools.Call("get_view_info")["result"]["camera"]);
            Tools.Call("add_named_view", $@"{{""name"":""{name}""}}");
            Tools.Call("set_view", @"{""view_name"":""Top""}");
            Assert.NotEqual(saved, Coords(Tools.Call("get_view_info")["result"]["camera"]));
            Tools.Call("restore_named_view", $@"{{""name"":""{name}""}}");
            Assert.Equal(saved, Coords(Tools.Call("get_view_info")["result"]["camera"]));
        }

        [Fact]
        public void ADarkSquareIsTracedToASquareCurve()
        {
            var path = Path.Combine(TestEnvironment.Root, "square.png");
            using (var bitmap = new Bitmap(100, 100))
            {
                // A black 40×40 square at pixels 30..70 on a 100×100 white canvas.
                using (var g = Graphics.FromImage(bitmap)) { g.Clear(Color.White); g.FillRectangle(Brushes.Black, 30, 30, 40, 40); }
                bitmap.Save(path);
            }
            var traced = Tools.Call("trace_image_to_curves", new JObject { ["image_path"] = path }.ToString());
            Assert.Equal(1, (int)traced["result"]["curves_created"]);
            var box = traced["result"]["bounding_box"];
            // The extent (max minus min) is 40 by 40 by 0, so one model unit is one pixel and the
            // curve lies flat.
            Assert.Equal(new[] { 40.0, 40, 0 }, Coords(box["max"]).Zip(Coords(box["min"]), (max, min) => max - min));
        }

        [Fact]
        public void CPlaneIsSetFromAxesAndFromANamedWorldPlane()
        {
            Tools.Call("set_cplane", @"{""origin"":[1,2,3],""x_axis"":[0,1,0],""y_axis"":[-1,0,0]}");
            var plane = Tools.Call("get_cplane")["result"];
            Assert.Equal(new[] { 1.0, 2, 3 }, Coords(plane["origin"]));
            // The z axis is x × y: (0,1,0) × (-1,0,0) = (0,0,1).
            Assert.Equal(new[] { 0.0, 0, 1 }, Coords(plane["z_axis"]));

            Tools.Call("set_cplane_to_world", @"{""plane_name"":""Front""}");
            plane = Tools.Call("get_cplane")["result"];
            Assert.Equal(new[] { 0.0, 0, 0 }, Coords(plane["origin"]));
            // The Front plane sits at the world origin with its y axis along world z.
            Assert.Equal(new[] { 0.0, 0, 1 }, Coords(plane["y_axis"]));
            // Restores the Top plane so later tests see the default construction plane.
            Tools.Call("set_cplane_to_world", @"{""plane_name"":""Top""}");
        }

        [Fact]
        public void MeshesAreBuiltFromVerticesAndFacesAndEditedByVertex()
        {
            var mesh = Tools.Call("create_mesh", @"{""vertices"":[[0,0,0],[1,0,0],[1,1,0],[0,1,0]],""faces"":[[0,1,2,3]]}");
            Assert.Equal(1, (int)mesh["result"]["faceCount"]);
            var id = Tools.Id(mesh);
            // Vertex index 2 is the third vertex given, (1,1,0).
            Tools.Call("set_mesh_vertex", $@"{{""id"":""{id}"",""vertex_index"":2,""point"":[2,2,5]}}");
            var vertices = Tools.Call("get_mesh_vertices", $@"{{""id"":""{id}""}}")["result"]["vertices"];
            Assert.Equal(new[] { 2.0, 2, 5 }, Coords(vertices[2]));
            // Vertex 1 is unchanged, so the edit touched only the index it named.
            Assert.Equal(new[] { 1.0, 0, 0 }, Coords(vertices[1]));
        }
    }
}
