/*
 * Runs command handlers that each take a JSON parameter object, act on the active Rhino document
 * through Doc, and return an anonymous object describing the result. The handlers cover file
 * import through a scripted command, listing and editing layers, lesson records kept by
 * LessonStore, materials, and building and editing meshes. The per-object material setters share
 * EnsureObjectMaterial, which first gives the target object a material slot of its own so the edit
 * stays on that object. Mesh boolean and join handlers delete their inputs after the new geometry
 * is built, while subdivide, reduce and repair replace the object in place under its existing id.
 */
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.UI.Controls;
using RhinoElnerio.AI;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace RhinoElnerio;

public static partial class CommandHandler
{
    static object ImportFile(JObject p)
    {
        var path = SanitizePath(Require(p, "path").ToString());
        // The path is placed inside a quoted scripted command string, so a double quote or line
        // break in it would end the argument or the command early; such paths are rejected before
        // anything runs.
        if (path.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0)
            throw new ArgumentException("The path contains characters that are not allowed.");
        // The imported count is the change in document object count, for example 120 before and
        // 135 after reports 15; anything else adding or removing objects in between would also be
        // counted.
        int countBefore = Doc.Objects.Count;
        // The false argument keeps the script from being echoed to the command line, and a false
        // return from RunScript becomes an exception naming the path.
        if (!RhinoApp.RunScript($"_-Import \"{path}\" _Enter", false))
            throw new InvalidOperationException($"Import from '{path}' failed.");
        Doc.Views.Redraw();
        int countAfter = Doc.Objects.Count;
        return new { path = path, imported = countAfter - countBefore };
    }
    static object GetLayers(JObject p)
    {
        // Colour is reported through System.Drawing.Color.Name, which yields a known colour name
        // or an ARGB hex string, and isCurrent compares each layer's index with the current layer
        // index.
        return new { layers = Doc.Layers.Select(l => new { name = l.Name, visible = l.IsVisible, locked = l.IsLocked, color = l.Color.Name, isCurrent = l.Index == Doc.Layers.CurrentLayerIndex }).ToList() };
    }
    static object AddLayer(JObject p)
    {
        var name = Require(p, "name").ToString();
        var layer = new Layer { Name = name };
        if (p["color"] != null)
        {
            // The colour is read as a JSON array of integers and only the first three entries are
            // used as red, green and blue; FromArgb throws if any falls outside 0-255.
            var rgb = p["color"].Select(c => c.Value<int>()).ToArray();
            layer.Color = System.Drawing.Color.FromArgb(rgb[0], rgb[1], rgb[2]);
        }
        // Layers.Add returns the index of the new layer, which the caller receives as indexAdded.
        var idx = Doc.Layers.Add(layer);
        return new { indexAdded = idx, name };
    }
    static object SetCurrentLayer(JObject p)
    {
        var name = Require(p, "name").ToString();
        var layer = Doc.Layers.FindName(name);
        if (layer == null) throw new Exception($"Layer '{name}' not found.");
        // The true argument makes the switch quiet, and a missing name has already thrown above,
        // so this only runs for an existing layer.
        Doc.Layers.SetCurrentLayerIndex(layer.Index, true);
        return new { currentLayerSet = name };
    }
    static object DeleteLayer(JObject p)
    {
        var name = Require(p, "name").ToString();
        var layer = Doc.Layers.FindName(name);
        if (layer == null) throw new Exception($"Layer '{name}' not found.");
        // Delete can refuse, for example for the current layer, and that false result becomes an
        // exception instead of a silent no-op.
        if (!Doc.Layers.Delete(layer.Index, true))
            throw new InvalidOperationException($"Layer '{name}' could not be deleted.");
        return new { deletedLayer = name };
    }
    static object SetLayerColor(JObject p)
    {
        var name = Require(p, "name").ToString();
        var color = Require(p, "color");
        // The colour is parsed before the layer lookup, so a malformed colour array fails even
        // when the layer exists.
        int r = color[0].Value<int>(), g = color[1].Value<int>(), b = color[2].Value<int>();
        var layer = Doc.Layers.FindName(name);
        if (layer == null) throw new Exception($"Layer '{name}' not found.");
        layer.Color = System.Drawing.Color.FromArgb(r, g, b);
        // Modify writes the edited layer back into the layer table at its own index, quietly.
        Doc.Layers.Modify(layer, layer.Index, true);
        return new { layer = name, color = new[] { r, g, b } };
    }
    static object SetLayerVisibility(JObject p)
    {
        var name = Require(p, "name").ToString();
        bool visible = Require(p, "visible").Value<bool>();
        var layer = Doc.Layers.FindName(name);
        if (layer == null) throw new Exception($"Layer '{name}' not found.");
        layer.IsVisible = visible;
        Doc.Layers.Modify(layer, layer.Index, true);
        // Visibility changes what the views show, so they are redrawn here.
        Doc.Views.Redraw();
        return new { layer = name, visible };
    }
    static object SaveLesson(JObject p)
    {
        // Only content is required; category falls back to "tip", trigger to an empty string, and
        // tags to an empty array.
        var category = p["category"]?.ToString() ?? "tip";
        var trigger = p["trigger"]?.ToString() ?? "";
        var content = Require(p, "content").ToString();
        var tags = p["tags"]?.ToObject<string[]>() ?? Array.Empty<string>();
        var lesson = LessonStore.Save(category, trigger, content, tags);
        // The log entry uses the values from the returned lesson rather than the raw request
        // values.
        WatchCommands.LogLesson(lesson.Content, lesson.Category);
        return new { savedId = lesson.Id, category = lesson.Category, summary = lesson.Content, message = "Lesson saved. I'll remember this for future modeling tasks." };
    }
    static object GetLessons(JObject p)
    {
        var context = p["context"]?.ToString();
        bool showAll = p["all"]?.Value<bool>() ?? false;
        // With all set to true every stored lesson is listed; otherwise LessonStore.Match gets the
        // context, or an empty string when none is given, together with 10.
        var lessons = showAll ? LessonStore.GetAll() : LessonStore.Match(context ?? "", 10);
        return new { count = lessons.Count, lessons = lessons.Select(l => new { id = l.Id, category = l.Category, trigger = l.Trigger, content = l.Content, tags = l.Tags, usedCount = l.UsedCount }).ToArray() };
    }
    static object DeleteLesson(JObject p)
    {
        var id = Require(p, "id").ToString();
        // A missing id is reported through the deleted flag in the result instead of an exception.
        var deleted = LessonStore.Delete(id);
        return new { deleted, id };
    }
    static object AddMaterialToObject(JObject p)
    {
        var id = GetGuid(p, "id");
        var color = Require(p, "color");
        int r = color[0].Value<int>(), g = color[1].Value<int>(), b = color[2].Value<int>();
        var obj = FindObjectOrThrow(id);
        // Every call adds a new material, named from the first 8 characters of the object's GUID
        // string, so an id starting 3f2a9c1e gives Material_3f2a9c1e and repeated calls leave
        // several materials with that name.
        var mat = new Material { DiffuseColor = System.Drawing.Color.FromArgb(r, g, b), Name = $"Material_{id.ToString().Substring(0,8)}" };
        int matIdx = Doc.Materials.Add(mat);
        obj.Attributes.MaterialIndex = matIdx;
        // MaterialFromObject makes the object render with the index set just above instead of its
        // layer's material.
        obj.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
        obj.CommitChanges();
        Doc.Views.Redraw();
        return new { id = id.ToString(), materialIndex = matIdx };
    }
    static object AddMaterialToLayer(JObject p)
    {
        var layerName = Require(p, "layer_name").ToString();
        var color = Require(p, "color");
        int r = color[0].Value<int>(), g = color[1].Value<int>(), b = color[2].Value<int>();
        var layer = Doc.Layers.FindName(layerName);
        if (layer == null) throw new ArgumentException($"Layer '{layerName}' not found.");
        var mat = new Material { DiffuseColor = System.Drawing.Color.FromArgb(r, g, b), Name = $"Material_{layerName}" };
        int matIdx = Doc.Materials.Add(mat);
        // Objects whose material source is their layer pick up this material once the layer is
        // modified below.
        layer.RenderMaterialIndex = matIdx;
        Doc.Layers.Modify(layer, layer.Index, true);
        Doc.Views.Redraw();
        return new { layer = layerName, materialIndex = matIdx };
    }
    static object SetMaterialColor(JObject p)
    {
        var id = GetGuid(p, "id");
        var color = Require(p, "color");
        int r = color[0].Value<int>(), g = color[1].Value<int>(), b = color[2].Value<int>();
        // EnsureObjectMaterial may add a material and re-point the object before the colour is
        // changed, so the edit never reaches a material shared through the layer.
        int matIdx = EnsureObjectMaterial(FindObjectOrThrow(id), out var origin);
        var mat = Doc.Materials[matIdx];
        mat.DiffuseColor = System.Drawing.Color.FromArgb(r, g, b);
        // CommitChanges pushes the edited material back into the material table at matIdx.
        mat.CommitChanges();
        Doc.Views.Redraw();
        // materialIndex/origin let callers notice the object was re-pointed at its own
        // material (so a later paint-by-name on the same layer can't recolor it back).
        return new { id = id.ToString(), color = new[] { r, g, b }, materialIndex = matIdx, origin };
    }
    static object SetMaterialTransparency(JObject p)
    {
        var id = GetGuid(p, "id");
        double transparency = Require(p, "transparency").Value<double>();
        int matIdx = EnsureObjectMaterial(FindObjectOrThrow(id), out var origin);
        var mat = Doc.Materials[matIdx];
        // The value is clamped to 0-1, so 1.4 becomes 1 and -0.2 becomes 0, and the clamped value
        // is what gets reported.
        mat.Transparency = Math.Max(0, Math.Min(1, transparency));
        mat.CommitChanges();
        Doc.Views.Redraw();
        return new { id = id.ToString(), transparency = mat.Transparency, materialIndex = matIdx, origin };
    }
    static object SetMaterialShine(JObject p)
    {
        var id = GetGuid(p, "id");
        double shine = Require(p, "shine").Value<double>();
        int matIdx = EnsureObjectMaterial(FindObjectOrThrow(id), out var origin);
        var mat = Doc.Materials[matIdx];
        // Shine is clamped to the range 0 to Material.MaxShine, and the reported value is the
        // clamped one.
        mat.Shine = Math.Max(0, Math.Min(Rhino.DocObjects.Material.MaxShine, shine));
        mat.CommitChanges();
        Doc.Views.Redraw();
        return new { id = id.ToString(), shine = mat.Shine, materialIndex = matIdx, origin };
    }

    // Ensures a single object resolves to its own material slot, so a per-object setMaterial*
    // call can't silently repaint every sibling that shares the layer material.
    static int EnsureObjectMaterial(Rhino.DocObjects.RhinoObject obj, out string origin)
    {
        // Already carries its own material → nothing to do.
        var attrs = obj.Attributes;
        // Both conditions must hold; an object set to use its own material whose index is deleted
        // or out of range falls through and gets a new material.
        if (attrs.MaterialSource == ObjectMaterialSource.MaterialFromObject && IsLiveMaterialIndex(attrs.MaterialIndex))
        {
            origin = "object";
            return attrs.MaterialIndex;
        }

        // The layer index is bounds-checked so a bad index gives null and leads to the created
        // branch instead of an exception.
        var layer = attrs.LayerIndex >= 0 && attrs.LayerIndex < Doc.Layers.Count ? Doc.Layers[attrs.LayerIndex] : null;
        Rhino.DocObjects.Material mat;
        if (attrs.MaterialSource == ObjectMaterialSource.MaterialFromLayer && layer != null && IsLiveMaterialIndex(layer.RenderMaterialIndex))
        {
            // Layer-linked: copy the shared material instead of mutating it (which would
            // recolor every other object sharing the layer), then re-point just this object.
            mat = new Material(Doc.Materials[layer.RenderMaterialIndex]);
            // A fresh Id keeps the copy from sharing the source material's identity; if assigning
            // it throws InvalidOperationException, the copy is added without a new Id.
            try { mat.Id = Guid.NewGuid(); } catch (InvalidOperationException) { /* id-less source material */ }
            origin = "copied_from_layer";
        }
        else
        {
            // No material at all (or a dangling reference) → fresh material off the object color.
            mat = new Material { DiffuseColor = attrs.DrawColor(Doc) };
            origin = "created";
        }
        // This uses the same naming scheme as AddMaterialToObject, so material names can repeat
        // for the same object.
        mat.Name = $"Material_{obj.Id.ToString().Substring(0, 8)}";
        int matIdx = Doc.Materials.Add(mat);
        // A negative index from Add is treated as failure before the object is re-pointed, so the
        // object never refers to a material that was not added.
        if (matIdx < 0) throw new InvalidOperationException("Could not add a material for this object.");

        obj.Attributes.MaterialIndex = matIdx;
        obj.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
        obj.CommitChanges();
        return matIdx;
    }

    /// <summary>
    /// A deleted material can keep its slot in the table, so checking the range alone is not
    /// enough.
    /// </summary>
    static bool IsLiveMaterialIndex(int index) =>
        index >= 0 && index < Doc.Materials.Count && !Doc.Materials[index].IsDeleted;

    static object CreateMesh(JObject p)
    {
        // Faces are arrays of indices into the vertex list in input order, for example
        // [[0,1,2],[0,2,3]] gives two triangles sharing the edge 0-2.
        var vertices = Require(p, "vertices").Select(t => GetPoint(t)).ToArray();
        var faces = Require(p, "faces").Select(t => t.Select(v => v.Value<int>()).ToArray()).ToArray();
        
        var mesh = new Mesh();
        foreach (var v in vertices) mesh.Vertices.Add(v);
        foreach (var f in faces)
        {
            // Three indices make a triangle and four make a quad; any other length throws before
            // the mesh is added to the document.
            if (f.Length == 3) mesh.Faces.AddFace(f[0], f[1], f[2]);
            else if (f.Length == 4) mesh.Faces.AddFace(f[0], f[1], f[2], f[3]);
            else throw new ArgumentException($"Face must have 3 or 4 vertices, got {f.Length}");
        }
        // Normals are computed first, then Compact removes unreferenced vertices, so the reported
        // vertexCount can be lower than the number of vertices supplied.
        mesh.Normals.ComputeNormals();
        mesh.Compact();
        var meshId = Doc.Objects.AddMesh(mesh);
        Doc.Views.Redraw();
        return new { id = meshId.ToString(), vertexCount = mesh.Vertices.Count, faceCount = mesh.Faces.Count };
    }

    static object CreatePlanarMesh(JObject p)
    {
        var curveId = GetGuid(p, "curve_id");
        var curveObj = FindObjectOrThrow<CurveObject>(curveId);
        var meshParams = MeshingParameters.Default;
        // The planar mesh uses default meshing parameters and the model's absolute tolerance; a
        // null result becomes an exception.
        var mesh = Mesh.CreateFromPlanarBoundary(curveObj.CurveGeometry, meshParams, Doc.ModelAbsoluteTolerance);
        if (mesh == null) throw new InvalidOperationException("Failed to create planar mesh from curve.");
        var meshId = Doc.Objects.AddMesh(mesh);
        Doc.Views.Redraw();
        return new { id = meshId.ToString() };
    }

    static object MeshFromSurface(JObject p)
    {
        var id = GetGuid(p, "id");
        var brepObj = FindObjectOrThrow<BrepObject>(id);
        var quality = p["quality"]?.Value<double>() ?? 0.5;
        var meshParams = MeshingParameters.Default;
        // Quality maps linearly onto relative tolerance, so the default 0.5 gives 0.55, 1.0 gives
        // 0.1 and 0 gives 1.0; higher quality means a tighter tolerance.
        meshParams.RelativeTolerance = 1.0 - (quality * 0.9);
        var meshes = Mesh.CreateFromBrep(brepObj.BrepGeometry, meshParams);
        if (meshes == null || meshes.Length == 0) throw new InvalidOperationException("Failed to create mesh from brep.");
        var combined = new Mesh();
        // The meshes from the brep are appended into a single mesh so one document object comes
        // back.
        foreach (var m in meshes) combined.Append(m);
        var resultId = Doc.Objects.AddMesh(combined);
        Doc.Views.Redraw();
        return new { id = resultId.ToString(), vertexCount = combined.Vertices.Count, faceCount = combined.Faces.Count };
    }

    static object MeshBooleanUnion(JObject p)
    {
        var ids = GetGuids(p, "ids");
        // ToArray resolves every id before the boolean runs, so a lookup that throws stops the
        // command before any object is deleted.
        var meshes = ids.Select(id => FindObjectOrThrow<MeshObject>(id).MeshGeometry).ToArray();
        var result = Mesh.CreateBooleanUnion(meshes);
        if (result == null || result.Length == 0) throw new InvalidOperationException("Mesh boolean union failed.");
        // The inputs are deleted quietly, and only after a non-empty result exists, so a failed
        // union leaves the document unchanged.
        foreach (var id in ids) Doc.Objects.Delete(id, true);
        var newIds = result.Select(m => Doc.Objects.AddMesh(m).ToString()).ToList();
        Doc.Views.Redraw();
        return new { ids = newIds };
    }

    static object MeshBooleanDifference(JObject p)
    {
        var firstIds = GetGuids(p, "first_ids");
        var secondIds = GetGuids(p, "second_ids");
        var firsts = firstIds.Select(id => FindObjectOrThrow<MeshObject>(id).MeshGeometry).ToArray();
        var seconds = secondIds.Select(id => FindObjectOrThrow<MeshObject>(id).MeshGeometry).ToArray();
        // The seconds are subtracted from the firsts, and afterwards every input from both lists
        // is deleted, the cutting meshes included.
        var result = Mesh.CreateBooleanDifference(firsts, seconds);
        if (result == null || result.Length == 0) throw new InvalidOperationException("Mesh boolean difference failed.");
        foreach (var id in firstIds.Concat(secondIds)) Doc.Objects.Delete(id, true);
        var newIds = result.Select(m => Doc.Objects.AddMesh(m).ToString()).ToList();
        Doc.Views.Redraw();
        return new { ids = newIds };
    }

    static object MeshBooleanIntersection(JObject p)
    {
        var firstIds = GetGuids(p, "first_ids");
        var secondIds = GetGuids(p, "second_ids");
        var firsts = firstIds.Select(id => FindObjectOrThrow<MeshObject>(id).MeshGeometry).ToArray();
        var seconds = secondIds.Select(id => FindObjectOrThrow<MeshObject>(id).MeshGeometry).ToArray();
        // As with the difference, the inputs from both lists are deleted once a non-empty
        // intersection exists.
        var result = Mesh.CreateBooleanIntersection(firsts, seconds);
        if (result == null || result.Length == 0) throw new InvalidOperationException("Mesh boolean intersection failed.");
        foreach (var id in firstIds.Concat(secondIds)) Doc.Objects.Delete(id, true);
        var newIds = result.Select(m => Doc.Objects.AddMesh(m).ToString()).ToList();
        Doc.Views.Redraw();
        return new { ids = newIds };
    }

    static object JoinMeshes(JObject p)
    {
        var ids = GetGuids(p, "ids");
        var meshes = ids.Select(id => FindObjectOrThrow<MeshObject>(id).MeshGeometry).ToArray();
        var combined = new Mesh();
        // Append only concatenates vertices and faces; nothing is welded or merged, and the inputs
        // are deleted without any result check.
        foreach (var m in meshes) combined.Append(m);
        foreach (var id in ids) Doc.Objects.Delete(id, true);
        var resultId = Doc.Objects.AddMesh(combined);
        Doc.Views.Redraw();
        return new { id = resultId.ToString(), vertexCount = combined.Vertices.Count, faceCount = combined.Faces.Count };
    }

    static object MeshToNurbs(JObject p)
    {
        var id = GetGuid(p, "id");
        var meshObj = FindObjectOrThrow<MeshObject>(id);
        // The false argument chooses untrimmed faces for triangles; the source mesh stays in the
        // document next to the new brep.
        var brep = Brep.CreateFromMesh(meshObj.MeshGeometry, false);
        if (brep == null) throw new InvalidOperationException("Failed to convert mesh to NURBS.");
        var resultId = Doc.Objects.AddBrep(brep);
        Doc.Views.Redraw();
        return new { id = resultId.ToString() };
    }

    static object MeshOffset(JObject p)
    {
        var id = GetGuid(p, "id");
        var meshObj = FindObjectOrThrow<MeshObject>(id);
        double distance = Require(p, "distance").Value<double>();
        // The offset is added as a new object and the original mesh is kept.
        var offsetMesh = meshObj.MeshGeometry.Offset(distance);
        if (offsetMesh == null) throw new InvalidOperationException("Mesh offset failed.");
        var resultId = Doc.Objects.AddMesh(offsetMesh);
        Doc.Views.Redraw();
        return new { id = resultId.ToString() };
    }

    static object MeshSubdivide(JObject p)
    {
        var id = GetGuid(p, "id");
        var meshObj = FindObjectOrThrow<MeshObject>(id);
        int levels = p["levels"]?.Value<int>() ?? 1;
        // levels defaults to 1 and must be between 1 and 4.
        if (levels < 1 || levels > 4) throw new ArgumentException("Subdivision levels must be 1-4.");
        var mesh = meshObj.MeshGeometry.DuplicateMesh();
        for (int i = 0; i < levels; i++)
        {
            // Each level runs mesh to SubD to brep to mesh and feeds the result into the next
            // pass, so levels 2 runs the chain twice; a failure reports its level and the document
            // object stays untouched.
            var subd = Rhino.Geometry.SubD.CreateFromMesh(mesh);
            if (subd == null) throw new InvalidOperationException($"Subdivision failed at level {i + 1}.");
            var subdBrep = subd.ToBrep();
            if (subdBrep == null) throw new InvalidOperationException($"SubD conversion failed at level {i + 1}.");
            var subdMeshes = Mesh.CreateFromBrep(subdBrep, MeshingParameters.Default);
            if (subdMeshes == null || subdMeshes.Length == 0) throw new InvalidOperationException($"Mesh generation failed at level {i + 1}.");
            mesh = new Mesh();
            foreach (var m in subdMeshes) mesh.Append(m);
        }
        // Replace keeps the object's id, so the returned id is the same one the caller passed in.
        Doc.Objects.Replace(id, mesh);
        Doc.Views.Redraw();
        return new { id = id.ToString(), vertexCount = mesh.Vertices.Count, faceCount = mesh.Faces.Count };
    }

    static object MeshReduce(JObject p)
    {
        var id = GetGuid(p, "id");
        var meshObj = FindObjectOrThrow<MeshObject>(id);
        int targetCount = Require(p, "target_count").Value<int>();
        var mesh = meshObj.MeshGeometry.DuplicateMesh();
        // Reduction works on a duplicate, so when Reduce returns false and the command throws, the
        // document mesh is left as it was.
        if (!mesh.Reduce(targetCount, allowDistortion: true, accuracy: 10, normalizeSize: true))
            throw new InvalidOperationException("Mesh reduction failed.");
        Doc.Objects.Replace(id, mesh);
        Doc.Views.Redraw();
        return new { id = id.ToString(), vertexCount = mesh.Vertices.Count, faceCount = mesh.Faces.Count };
    }

    static object MeshRepair(JObject p)
    {
        var id = GetGuid(p, "id");
        var meshObj = FindObjectOrThrow<MeshObject>(id);
        var mesh = meshObj.MeshGeometry.DuplicateMesh();
        // The order is: unify face orientation, recompute normals, drop zero-area faces, fill
        // holes, then compact unused vertices; isClosed tells the caller whether the filled mesh
        // is now closed.
        mesh.UnifyNormals();
        mesh.Normals.ComputeNormals();
        int removed = 0;
        mesh.Faces.RemoveZeroAreaFaces(ref removed);
        mesh.FillHoles();
        mesh.Compact();
        Doc.Objects.Replace(id, mesh);
        Doc.Views.Redraw();
        return new { id = id.ToString(), vertexCount = mesh.Vertices.Count, faceCount = mesh.Faces.Count, isClosed = mesh.IsClosed };
    }
}
