/*
 * Command handlers that take a JSON parameter object, act on objects in the shared Rhino document
 * `Doc`, and return an anonymous object as the result. Most handlers follow the same path: read
 * the parameters, resolve the target through `FindObjectOrThrow`, then change geometry or
 * attributes. Geometry edits are made on a duplicate mesh, which `Doc.Objects.Replace` then swaps
 * in under the same id. Attribute edits are written back with `CommitChanges`. Handlers that
 * change what is visible finish with `Doc.Views.Redraw`. Deleting and renaming objects also update
 * `GuidRegistry`, so it follows the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace RhinoElnerio
{
    /// <summary>
    /// Handles objects-domain commands (MeshSmooth, MeshVertices, get/delete/name/layer/color/select).
    /// </summary>
    public static partial class CommandHandler
    {
        // ── MeshSmooth ──────────────────────────────────────────

        private static object MeshSmooth(JObject p)
        {
            // `iterations` defaults to 1 and `strength` to 0.5 when the parameters are absent.
            var id = GetGuid(p, "id");
            var meshObj = FindObjectOrThrow<MeshObject>(id);
            int iterations = p["iterations"]?.Value<int>() ?? 1;
            double strength = p["strength"]?.Value<double>() ?? 0.5;

            // The smoothing works on a copy, so the document mesh stays untouched until `Replace`
            // swaps the copy in.
            var mesh = meshObj.MeshGeometry.DuplicateMesh();
            // The first pass runs unconditionally and the loop starts at 1, so `iterations` = 3
            // gives three passes, while 0 or a negative value still gives one. The three `true`
            // flags smooth X, Y and Z. The `false` flag leaves the boundary vertices free to move.
            mesh.Smooth(strength, true, true, true, false, SmoothingCoordinateSystem.World, Plane.WorldXY);
            for (int i = 1; i < iterations; i++)
                mesh.Smooth(strength, true, true, true, false, SmoothingCoordinateSystem.World, Plane.WorldXY);
            // The normals are recomputed after the vertices move, so that shading matches the new
            // shape.
            mesh.Normals.ComputeNormals();

            // `Replace` keeps the same object id, which is why the response reports `id` as the
            // name.
            Doc.Objects.Replace(id, mesh);
            Doc.Views.Redraw();
            return new
            {
                name = id.ToString(),
                vertexCount = mesh.Vertices.Count,
                faceCount = mesh.Faces.Count
            };
        }

        // ── MeshVertices ────────────────────────────────────────

        private static object GetMeshVertices(JObject p)
        {
            var id = GetGuid(p, "id");
            var meshObj = FindObjectOrThrow<MeshObject>(id);
            // `max_count` caps the payload size. For example, a 5000-vertex mesh with the default
            // cap of 1000 returns 1000 points with `totalVertices` = 5000. A negative cap gives an
            // empty list and a negative `returned`.
            int maxCount = p["max_count"]?.Value<int>() ?? 1000;

            var mesh = meshObj.MeshGeometry;
            int count = Math.Min(mesh.Vertices.Count, maxCount);
            var verts = new List<double[]>();
            for (int i = 0; i < count; i++)
            {
                var v = mesh.Vertices[i];
                // The vertices are single-precision points, so each coordinate is widened to
                // `double` to produce plain three-number arrays.
                verts.Add(new[] { (double)v.X, (double)v.Y, (double)v.Z });
            }
            return new
            {
                totalVertices = mesh.Vertices.Count,
                returned = count,
                vertices = verts
            };
        }

        private static object SetMeshVertex(JObject p)
        {
            var id = GetGuid(p, "id");
            var meshObj = FindObjectOrThrow<MeshObject>(id);
            int vertexIndex = Require(p, "vertex_index").Value<int>();
            var point = GetPoint(Require(p, "point"));

            // The mesh is duplicated before validation, and the document mesh is only affected by
            // the later `Replace`.
            var mesh = meshObj.MeshGeometry.DuplicateMesh();
            // The valid range is 0 to Count-1. For example, an 8-vertex mesh accepts 0 to 7 and
            // reports "(0-7)" otherwise.
            if (vertexIndex < 0 || vertexIndex >= mesh.Vertices.Count)
                throw new ArgumentException($"Vertex index {vertexIndex} out of range (0-{mesh.Vertices.Count - 1}).");

            mesh.Vertices.SetVertex(vertexIndex, point);
            // The normals are refreshed because moving one vertex changes the normals of its
            // adjacent faces.
            mesh.Normals.ComputeNormals();
            Doc.Objects.Replace(id, mesh);
            Doc.Views.Redraw();

            return new { name = id.ToString(), vertexIndex };
        }

        // ── Object Management ───────────────────────────────

        private static object GetObjects(JObject p)
        {
            // Entries without attributes are skipped. A layer index outside the document's layer
            // table yields an empty layer name instead of an index error.
            var list = Doc.Objects
                .Where(o => o != null && o.Attributes != null)
                .Select(o =>
                {
                    int li = o.Attributes.LayerIndex;
                    Layer? layer = (li >= 0 && li < Doc.Layers.Count) ? Doc.Layers[li] : null;
                    return new
                    {
                        id = o.Id.ToString(),
                        name = o.Attributes.Name,
                        type = o.ObjectType.ToString(),
                        layer = layer?.Name ?? ""
                    };
                })
                .ToList();
            return new { objects = list };
        }

        private static object DeleteObject(JObject p)
        {
            var id = GetGuid(p, "id");
            // The lookup runs only to fail on an unknown id before anything is deleted. Its result
            // is not used.
            FindObjectOrThrow(id);
            Doc.Objects.Delete(id, true);
            // The id is dropped from `GuidRegistry` only after the document deletion, so the
            // registry follows the document.
            GuidRegistry.Unregister(id);
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }

        private static object SetObjectName(JObject p)
        {
            var id = GetGuid(p, "id");
            var name = (Require(p, "name"))!.ToString();
            var obj = FindObjectOrThrow(id);
            obj.Attributes.Name = name;
            // `CommitChanges` pushes the edited attributes back into the document object. The new
            // name is then recorded in `GuidRegistry` under the same id.
            obj.CommitChanges();
            GuidRegistry.TrackName(id, name);
            return new { id = id.ToString(), name };
        }

        private static object SetObjectLayer(JObject p)
        {
            var id = GetGuid(p, "id");
            var layerName = (Require(p, "layer"))!.ToString();
            // The layer is resolved before the object, so an unknown layer name fails without
            // touching the object.
            var layer = Doc.Layers.FindName(layerName)
                ?? throw new Exception($"Layer '{layerName}' not found.");
            var obj = FindObjectOrThrow(id);
            obj.Attributes.LayerIndex = layer.Index;
            obj.CommitChanges();
            return new { id = id.ToString(), layer = layerName };
        }

        private static object SetObjectColor(JObject p)
        {
            var id = GetGuid(p, "id");
            var colorArr = Require(p, "color");
            // The color is read as a positional array [r, g, b]. Components outside 0 to 255 make
            // `Color.FromArgb` throw, before any attribute changes. The alpha value is 255.
            int r = colorArr[0].Value<int>();
            int g = colorArr[1].Value<int>();
            int b = colorArr[2].Value<int>();
            var obj = FindObjectOrThrow(id);
            obj.Attributes.ObjectColor = System.Drawing.Color.FromArgb(r, g, b);
            // Switching the color source to the object is what makes the assigned color display.
            // Otherwise the layer or another source would still decide the drawn color.
            obj.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
            obj.CommitChanges();
            Doc.Views.Redraw();
            return new { id = id.ToString(), color = new[] { r, g, b } };
        }

        /// <summary>
        /// Return objects currently selected in the active Rhino viewport.
        /// If nothing is explicitly selected, fall back to a best-effort scan of
        /// objects that appear highlighted (gripped) which is what a user usually
        /// means by "selected" when they lasso something.
        /// </summary>
        private static object GetSelectedObjects(JObject p)
        {
            // Explicit selection list first (strictest)
            var seen = new HashSet<Guid>();
            // `GetSelectedObjects(false, false)` excludes lights and grips. The `seen` set keeps
            // each id to a single entry.
            var result = new List<object>();
            foreach (var o in Doc.Objects.GetSelectedObjects(false, false))
            {
                if (seen.Add(o.Id))
                    result.Add(new { id = o.Id.ToString(), name = o.Attributes.Name, type = o.ObjectType.ToString() });
            }

            // If nothing explicitly selected, scan for grip-selected objects
            if (result.Count == 0)
            {
                // This branch runs only when the explicit pass found nothing, so `seen` is empty
                // here and only prevents duplicates within this scan.
                foreach (var o in Doc.Objects)
                {
                    if (o == null || seen.Contains(o.Id)) continue;
                    // An object qualifies if its grips are on or if `IsSelected` with sub-object
                    // checking reports anything but 0. This catches objects whose parts, rather
                    // than the whole object, are selected.
                    if (o.GripsOn || o.IsSelected(checkSubObjects: true) != 0)
                    {
                        seen.Add(o.Id);
                        result.Add(new { id = o.Id.ToString(), name = o.Attributes.Name, type = o.ObjectType.ToString() });
                    }
                }
            }

            return new { selected = result };
        }

        private static object Join(JObject p)
        {
            var ids = GetGuids(p, "ids");
            // Every id is resolved first, so a single unknown id aborts the join before the
            // document changes.
            var objs = ids.Select(id => FindObjectOrThrow(id)).ToArray();

            // `All` is true for an empty sequence, so an empty id list goes down the curve branch.
            if (objs.All(o => o is Rhino.DocObjects.CurveObject))
            {
                var curves = objs.Cast<Rhino.DocObjects.CurveObject>().Select(c => c.CurveGeometry).ToArray();
                // Joining uses the document's absolute tolerance. For example, three curves
                // forming two separate chains produce two joined curves.
                var joined = Rhino.Geometry.Curve.JoinCurves(curves, Doc.ModelAbsoluteTolerance);
                if (joined == null || joined.Length == 0) throw new InvalidOperationException("Curve join failed.");
                // The originals are deleted only after a successful join, so a failed join leaves
                // the document as it was.
                foreach (var id in ids) Doc.Objects.Delete(id, true);
                // Each joined result becomes a new object with a new id. The input ids are not
                // reused.
                var newIds = joined.Select(c => Doc.Objects.AddCurve(c).ToString()).ToList();
                Doc.Views.Redraw();
                return new { ids = newIds };
            }
            if (objs.All(o => o is Rhino.DocObjects.BrepObject))
            {
                var breps = objs.Cast<Rhino.DocObjects.BrepObject>().Select(b => b.BrepGeometry).ToArray();
                var joined = Rhino.Geometry.Brep.JoinBreps(breps, Doc.ModelAbsoluteTolerance);
                if (joined == null || joined.Length == 0) throw new InvalidOperationException("Brep join failed.");
                foreach (var id in ids) Doc.Objects.Delete(id, true);
                var newIds = joined.Select(b => Doc.Objects.AddBrep(b).ToString()).ToList();
                Doc.Views.Redraw();
                return new { ids = newIds };
            }
            throw new ArgumentException("All objects must be the same type (all curves or all breps).");
        }

        private static object Explode(JObject p)
        {
            var id = GetGuid(p, "id");
            var obj = FindObjectOrThrow(id);
            var newIds = new List<string>();

            if (obj is Rhino.DocObjects.CurveObject crv)
            {
                // Only a `PolyCurve` is split into its segments. Any other curve type is rejected.
                if (crv.CurveGeometry is Rhino.Geometry.PolyCurve poly)
                {
                    var segs = poly.Explode();
                    if (segs == null || segs.Length == 0) throw new InvalidOperationException("Curve explode produced no segments.");
                    foreach (var seg in segs)
                        newIds.Add(Doc.Objects.AddCurve(seg).ToString());
                }
                else throw new InvalidOperationException("Curve is not a PolyCurve — nothing to explode.");
            }
            else if (obj is Rhino.DocObjects.BrepObject brep)
            {
                foreach (var face in brep.BrepGeometry.Faces)
                {
                    // Each face is copied into its own single-face brep. `false` means any render
                    // meshes are not copied with it.
                    var faceBrep = face.DuplicateFace(false);
                    newIds.Add(Doc.Objects.AddBrep(faceBrep).ToString());
                }
            }
            else throw new ArgumentException($"Cannot explode object type: {obj.ObjectType}");

            // The source object is deleted only after all pieces are added, so a throw in the type
            // checks leaves it in place.
            Doc.Objects.Delete(id, true);
            Doc.Views.Redraw();
            return new { newIds };
        }

        private static object CreateGroup(JObject p)
        {
            var name = (Require(p, "name"))!.ToString();
            var ids = GetGuids(p, "ids");
            // `Groups.Add` returns a negative index on failure, which is reported as an argument
            // error.
            int groupIndex = Doc.Groups.Add(name);
            if (groupIndex < 0) throw new ArgumentException($"Group '{name}' could not be created.");
            foreach (var id in ids)
            {
                // Objects are checked one at a time inside the loop. An unknown id therefore
                // throws after the group exists and the earlier ids are already in it.
                // `objectCount` is `ids.Length`, so duplicate ids are counted twice.
                FindObjectOrThrow(id);
                Doc.Groups.AddToGroup(groupIndex, id);
            }
            return new { groupIndex, name, objectCount = ids.Length };
        }

        private static object AddToGroup(JObject p)
        {
            var groupName = (Require(p, "group_name"))!.ToString();
            var id = GetGuid(p, "object_id");
            // The object is checked before the group lookup, so an unknown object is reported
            // ahead of an unknown group.
            FindObjectOrThrow(id);
            int groupIndex = Doc.Groups.Find(groupName);
            if (groupIndex < 0) throw new ArgumentException($"Group '{groupName}' not found.");
            Doc.Groups.AddToGroup(groupIndex, id);
            return new { group = groupName, objectId = id.ToString() };
        }

        private static object Ungroup(JObject p)
        {
            var groupName = (Require(p, "group_name"))!.ToString();
            int groupIndex = Doc.Groups.Find(groupName);
            if (groupIndex < 0) throw new ArgumentException($"Group '{groupName}' not found.");

            // Collect IDs before removing
            var ids = Doc.Objects
                .Where(o => o.Attributes.GroupCount > 0 && o.GetGroupList().Contains(groupIndex))
                .Select(o => o.Id.ToString())
                .ToList();

            // The members are collected before this call, because once the group is deleted its
            // index can no longer be matched against the objects' group lists. The objects
            // themselves remain in the document.
            Doc.Groups.Delete(groupIndex);
            return new { group = groupName, objectCount = ids.Count, objects = ids };
        }

        private static object ListGroups(JObject p)
        {
            var groups = new List<object>();
            for (int i = 0; i < Doc.Groups.Count; i++)
            {
                // Indices run over the whole group table. A slot is skipped only when it has no
                // name and no objects. An unnamed group that has members is still listed, with an
                // empty name.
                string? gName = Doc.Groups.GroupName(i);
                if (gName == null && Doc.Groups.GroupObjectCount(i) == 0) continue;

                // Members are found by scanning every document object for each group, so the cost
                // grows with groups times objects. The `GroupCount` test avoids asking objects
                // that belong to no group for their group list.
                var members = Doc.Objects
                    .Where(o => o.Attributes.GroupCount > 0 && o.GetGroupList().Contains(i))
                    .Select(o => o.Id.ToString())
                    .ToList();

                groups.Add(new { index = i, name = gName ?? "", count = members.Count, objects = members });
            }
            return new { groups, count = groups.Count };
        }

        private static object RemoveFromGroup(JObject p)
        {
            var groupName = (Require(p, "group_name"))!.ToString();
            var id = GetGuid(p, "object_id");
            var obj = FindObjectOrThrow(id);

            int groupIndex = Doc.Groups.Find(groupName);
            if (groupIndex < 0) throw new ArgumentException($"Group '{groupName}' not found.");

            // Rhino doesn't expose remove-from-group directly,
            // so we clear all groups and re-add the ones that matter.
            int[]? currentGroups = obj.GetGroupList();
            // An object that belongs to no group, or not to this group, is rejected before any
            // attribute changes.
            if (currentGroups == null || !currentGroups.Contains(groupIndex))
                throw new ArgumentException($"Object is not a member of group '{groupName}'.");

            // Remove all, then re-add to all groups except the target
            var remainingGroups = currentGroups.Where(g => g != groupIndex).ToArray();
            // The remaining set is computed before the clear, because the list is rebuilt from it
            // afterwards. For example, membership [2, 5, 7] with target 5 is cleared and then
            // re-added as [2, 7].
            obj.Attributes.RemoveFromAllGroups();
            foreach (var g in remainingGroups)
                obj.Attributes.AddToGroup(g);
            obj.CommitChanges();

            return new { group = groupName, objectId = id.ToString() };
        }

        private static object Measure(JObject p)
        {
            var id = GetGuid(p, "id");
            var obj = FindObjectOrThrow(id);

            if (obj is Rhino.DocObjects.CurveObject crv)
            {
                // Curves report only their length.
                double length = crv.CurveGeometry.GetLength();
                return new { name = id.ToString(), type = "curve", length };
            }
            if (obj is Rhino.DocObjects.BrepObject brep)
            {
                // Area is cheap to get; volume only works for closed (solid) breps.
                double area = Rhino.Geometry.AreaMassProperties.Compute(brep.BrepGeometry)?.Area ?? 0;
                // Volume is computed only for a solid brep. When either mass-property computation
                // returns null, the value falls back to 0.
                if (brep.BrepGeometry.IsSolid)
                {
                    double volume = Rhino.Geometry.VolumeMassProperties.Compute(brep.BrepGeometry)?.Volume ?? 0;
                    return new { name = id.ToString(), type = "brep", area, volume };
                }
                return new { name = id.ToString(), type = "brep", area };
            }
            throw new ArgumentException($"Cannot measure object type: {obj.ObjectType}");
        }

        private static object SetUserText(JObject p)
        {
            var id = GetGuid(p, "id");
            var key = (Require(p, "key"))!.ToString();
            var value = (Require(p, "value"))!.ToString();
            var obj = FindObjectOrThrow(id);
            // The key and value are stored as strings on the object's attributes. `CommitChanges`
            // writes them into the document.
            obj.Attributes.SetUserString(key, value);
            obj.CommitChanges();
            return new { name = id.ToString(), key, value };
        }

        private static object GetUserText(JObject p)
        {
            var id = GetGuid(p, "id");
            var obj = FindObjectOrThrow(id);
            string? key = p["key"]?.ToString();

            // A missing or empty `key` switches to returning every user string. A key that is not
            // set returns a null value.
            if (!string.IsNullOrEmpty(key))
            {
                // Single key lookup
                string? val = obj.Attributes.GetUserString(key);
                return new { name = id.ToString(), key, value = val };
            }
            else
            {
                // Return all user strings
                var allStrings = obj.Attributes.GetUserStrings();
                var dict = new Dictionary<string, string>();
                // The user strings come back as a `NameValueCollection`. Its indexer joins the
                // values with commas when a key holds more than one.
                foreach (string k in allStrings.AllKeys)
                {
                    dict[k] = allStrings[k];
                }
                return new { name = id.ToString(), userStrings = dict };
            }
        }

        private static object SetDocumentUserText(JObject p)
        {
            var key = (Require(p, "key"))!.ToString();
            var value = (Require(p, "value"))!.ToString();
            // This stores the pair on the document rather than on an object, so it needs no id.
            Doc.Strings.SetString(key, value);
            return new { key, value };
        }

        private static object GetDocumentUserText(JObject p)
        {
            string? key = p["key"]?.ToString();

            // As with object user text, an absent or empty key returns the whole table.
            if (!string.IsNullOrEmpty(key))
            {
                string val = Doc.Strings.GetValue(key);
                return new { key, value = val };
            }
            else
            {
                var dict = new Dictionary<string, string>();
                // The entries are walked by index. If a key appears at more than one index, the
                // later value wins in the dictionary.
                for (int i = 0; i < Doc.Strings.Count; i++)
                {
                    string k = Doc.Strings.GetKey(i);
                    string v = Doc.Strings.GetValue(i);
                    dict[k] = v;
                }
                return new { documentUserText = dict };
            }
        }

        // ── Selection reinforcement ───────────────────────────

        private static object SelectObjects(JObject p)
        {
            var ids = GetGuids(p, "ids");
            foreach (var id in ids)
            {
                // Each object is resolved and selected in turn, so an unknown id throws after the
                // earlier ids are already selected. `selected` reports `ids.Length`, duplicates
                // included.
                var obj = FindObjectOrThrow(id);
                obj.Select(true);
            }
            Doc.Views.Redraw();
            return new { selected = ids.Length };
        }

        private static object DeselectAll(JObject p)
        {
            // `UnselectAll` returns how many objects it deselected, and that number is reported
            // back.
            int count = Doc.Objects.UnselectAll();
            Doc.Views.Redraw();
            return new { deselected = count };
        }

        private static object FilterObjects(JObject p)
        {
            // Optional filter fields
            string? type = p["type"]?.ToString();
            // Every filter is optional. Each filter present adds one boolean per object.
            // `user_text` adds one boolean per key/value pair.
            string? layer = p["layer"]?.ToString();
            string? namePattern = p["name_pattern"]?.ToString();
            JToken? color = p["color"];
            JObject? userText = p["user_text"] as JObject;
            // Only "or" (in any case) selects any-match logic. Every other mode value, including
            // an absent one, means all checks must pass.
            string mode = (p["mode"]?.ToString() ?? "and").ToLowerInvariant();

            var list = new List<object>();
            foreach (var o in Doc.Objects)
            {
                if (o == null || o.Attributes == null) continue;

                var checks = new List<bool>();

                // Type match
                if (!string.IsNullOrEmpty(type))
                    checks.Add(o.ObjectType.ToString().Equals(type, StringComparison.OrdinalIgnoreCase));

                // Layer match
                if (!string.IsNullOrEmpty(layer))
                {
                    int li = o.Attributes.LayerIndex;
                    // A layer index outside the table compares as an empty name, which never
                    // equals a non-empty filter.
                    string lname = (li >= 0 && li < Doc.Layers.Count) ? Doc.Layers[li].Name : "";
                    checks.Add(lname.Equals(layer, StringComparison.OrdinalIgnoreCase));
                }

                // Name pattern match (contains, case-insensitive)
                if (!string.IsNullOrEmpty(namePattern))
                {
                    string name = o.Attributes.Name ?? "";
                    checks.Add(name.IndexOf(namePattern, StringComparison.OrdinalIgnoreCase) >= 0);
                }

                // Color match (expects [r, g, b] array)
                if (color != null && color.Type == JTokenType.Array)
                {
                    int r = color[0].Value<int>();
                    int g = color[1].Value<int>();
                    int b = color[2].Value<int>();
                    var ocolor = o.Attributes.DrawColor(Doc);
                    checks.Add(ocolor.R == r && ocolor.G == g && ocolor.B == b);
                }

                // User text match (all pairs must match)
                if (userText != null)
                {
                    foreach (var prop in userText.Properties())
                    {
                        string? uval = o.Attributes.GetUserString(prop.Name);
                        // A missing user-text key counts as a failed check. Values are compared
                        // case-insensitively.
                        checks.Add(uval != null && uval.Equals(prop.Value.ToString(), StringComparison.OrdinalIgnoreCase));
                    }
                }

                // No filters → every object matches
                if (checks.Count > 0)
                {
                    if (mode == "or")
                    {
                        // For example, with `type` = "Curve", `layer` = "A" and mode "or", a brep
                        // on layer A passes. In the default "and" mode it fails.
                        if (!checks.Any(c => c)) continue;
                    }
                    else if (!checks.All(c => c)) continue;
                }

                // Gather layer name for response
                string layerName = "";
                // The layer name for the response is resolved separately from the layer filter, so
                // it is filled in even when no layer filter was given.
                int willi = o.Attributes.LayerIndex;
                if (willi >= 0 && willi < Doc.Layers.Count)
                    layerName = Doc.Layers[willi]?.Name ?? "";

                list.Add(new
                {
                    id = o.Id.ToString(),
                    name = o.Attributes.Name,
                    type = o.ObjectType.ToString(),
                    layer = layerName
                });
            }

            return new { objects = list };
        }

        private static object HideObjects(JObject p)
        {
            var ids = GetGuids(p, "ids");
            // `hide` defaults to true, so `hide: false` shows the objects instead. `false` as the
            // second argument means the layer-based behavior is not bypassed.
            bool hide = p["hide"]?.Value<bool>() ?? true;
            int changed = 0;
            foreach (var id in ids)
            {
                if (hide)
                {
                    // `changed` counts only the calls that report success, so unknown ids or
                    // objects already in the target state can make it smaller than the id count.
                    if (Doc.Objects.Hide(id, false)) changed++;
                }
                else
                {
                    if (Doc.Objects.Show(id, false)) changed++;
                }
            }
            Doc.Views.Redraw();
            return new { hidden = hide, changed };
        }

        private static object LockObjects(JObject p)
        {
            var ids = GetGuids(p, "ids");
            // `lock` defaults to true. As with hiding, `changed` counts only the calls that return
            // true, and unknown ids do not throw here.
            bool lockFlag = p["lock"]?.Value<bool>() ?? true;
            int changed = 0;
            foreach (var id in ids)
            {
                if (lockFlag)
                {
                    if (Doc.Objects.Lock(id, false)) changed++;
                }
                else
                {
                    if (Doc.Objects.Unlock(id, false)) changed++;
                }
            }
            Doc.Views.Redraw();
            return new { locked = lockFlag, changed };
        }
    }
}
