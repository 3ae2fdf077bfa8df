/*
 * Serves lookups into two JSON API references, manages skill JSON files, and runs Brep boolean
 * operations on Rhino document objects. Both lookups lazily parse their reference file into a
 * static cache on first use, then do case-insensitive substring matching and return at most ten
 * result groups. The skill methods move skill JSON between the user skills directory, the built-in
 * Resources/skills folder beside the assembly, and export or import locations, validating ids
 * before they become file names. The boolean methods check bounding boxes for overlap before
 * calling RhinoCommon, so clearly separated inputs fail with a readable message, and only delete
 * sources once a result exists.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using RhinoElnerio;
using System.Collections.Concurrent;

namespace RhinoElnerio
{
    public static partial class CommandHandler
    {
        // ------------------------------------------------------------------
        // RhinoCommon API Reference
        // ------------------------------------------------------------------

        private static object LookupRhinoCommonDocs(JObject p)
        {
            // Loading must come first because every branch below reads the cached reference; a
            // missing file throws here rather than returning an error object.
            EnsureRhinoCommonDocsLoaded();

            // A missing, empty or whitespace-only query falls into the listing branch instead of
            // matching everything.
            var queryRaw = p["query"]?.ToString()?.Trim();
            if (string.IsNullOrEmpty(queryRaw))
            {
                // The reference is shaped as namespaces → classes → category arrays, so listing
                // walks two levels and joins them as "Namespace.Class".
                var namespaces = _rhinocommonApi["namespaces"] as JObject;
                var names = new List<string>();
                foreach (var nsProp in namespaces!.Properties())
                {
                    foreach (var classProp in (nsProp.Value as JObject)!.Properties())
                        names.Add($"{nsProp.Name}.{classProp.Name}");
                }
                return new { message = "Specify a query to search. Available classes:", names };
            }

            // Lowercasing both sides once makes every comparison below a case-insensitive
            // substring test.
            var queryLower = queryRaw.ToLowerInvariant();
            var results = new List<object>();

            var rootNamespaces = _rhinocommonApi["namespaces"] as JObject;
            foreach (var nsProp in rootNamespaces!.Properties())
            {
                foreach (var classProp in (nsProp.Value as JObject)!.Properties())
                {
                    var className = classProp.Name;
                    var fullPath = $"{nsProp.Name}.{className}";
                    var sectionObj = classProp.Value as JObject;

                    // A class counts as matched if the query is in either its short name or its
                    // dotted full path, so "Geometry.Br" matches Rhino.Geometry.Brep-style entries
                    // too.
                    bool matchesClass = className.ToLowerInvariant().Contains(queryLower)
                                     || fullPath.ToLowerInvariant().Contains(queryLower);

                    var memberMatches = new List<string>();
                    // Each property of a class entry is a category; non-array properties such as
                    // the "inherits" string are skipped by the null check below.
                    foreach (var catProp in sectionObj!.Properties())
                    {
                        var catArray = catProp.Value as JArray;
                        if (catArray == null) continue;
                        foreach (var member in catArray)
                        {
                            string memberStr = member.ToString();
                            // When the class itself matched, every member is collected so the
                            // whole class is shown; otherwise only members containing the query
                            // are kept, prefixed with their category name.
                            if (memberStr.ToLowerInvariant().Contains(queryLower) || matchesClass)
                                memberMatches.Add($"[{catProp.Name}] {memberStr}");
                        }
                    }

                    // Classes with neither a name hit nor any member hit are dropped, so a result
                    // always has a reason to be there.
                    if (!matchesClass && !memberMatches.Any(m => m.ToLowerInvariant().Contains(queryLower))) continue;

                    // For a class match the full member list is returned; for a member-only match
                    // the list is narrowed to the hits, e.g. query "loft" on Brep returns only its
                    // loft-related members.
                    var matchedMembers = matchesClass
                        ? memberMatches
                        : memberMatches.Where(m => m.ToLowerInvariant().Contains(queryLower)).ToList();

                    results.Add(new
                    {
                        fullPath,
                        inherits = sectionObj["inherits"]?.ToString(),
                        members = matchedMembers
                    });
                }
            }

            // Zero matches returns guidance rather than an empty list so the caller can retry with
            // a better query.
            if (results.Count == 0)
                return new { message = $"No results for '{queryRaw}'. Try a class name (e.g. 'Brep', 'Curve') or method name (e.g. 'CreateFromLoft')." };

            // matchCount reports every matching class while results is capped at ten, so a query
            // hitting 25 classes reports 25 but shows the first 10 in reference order.
            return new { query = queryRaw, matchCount = results.Count, results = results.Take(10) };
        }

        /// <summary>
        /// Parses the RhinoCommon reference at most once per process; after success the static
        /// field is non-null and later calls return immediately.
        /// </summary>
        private static void EnsureRhinoCommonDocsLoaded()
        {
            if (_rhinocommonApi != null) return;

            // Candidate locations are tried in order: Resources next to the plugin assembly, then
            // a path three directories up from it, then a fixed folder under the user's Documents.
            var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var resourcePath = Path.Combine(assemblyDir!, "Resources", "rhinocommon_api.json");
            if (!File.Exists(resourcePath))
            {
                resourcePath = Path.Combine(assemblyDir!, "..", "..", "..",
                    "plugin", "RhinoMCP", "Resources", "rhinocommon_api.json");
            }
            if (!File.Exists(resourcePath))
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                resourcePath = Path.Combine(home, "Documents", "Projects", "rhino-mcp",
                    "plugin", "RhinoMCP", "Resources", "rhinocommon_api.json");
            }

            // If none of the three candidates exists the lookup fails with an exception; a file
            // that exists but is not valid JSON also throws from the parse below and leaves the
            // cache null.
            if (!File.Exists(resourcePath))
                throw new InvalidOperationException("RhinoCommon API reference data not found.");

            _rhinocommonApi = JObject.Parse(File.ReadAllText(resourcePath));
        }

        // ------------------------------------------------------------------
        // rhinoscriptsyntax API Reference
        // ------------------------------------------------------------------

        private static object LookupRhinoscriptsyntaxDocs(JObject p)
        {
            // Must run before anything below, since both the listing and search branches read the
            // cached modules object.
            EnsureRhinoscriptsyntaxDocsLoaded();

            var queryRaw = p["query"]?.ToString()?.Trim();
            if (string.IsNullOrEmpty(queryRaw))
            {
                // The reference is shaped as modules → { methods: [...] }; a module without a
                // methods array is listed with a count of 0.
                var modules = _rhinoscriptsyntaxApi["modules"] as JObject;
                var categoryNames = new List<string>();
                foreach (var mod in modules!.Properties())
                {
                    var methodsArr = (mod.Value as JObject)["methods"] as JArray;
                    int count = methodsArr?.Count ?? 0;
                    categoryNames.Add($"{mod.Name} ({count} methods)");
                }
                return new
                {
                    message = "Specify a query to search rhinoscriptsyntax methods (e.g. 'AddSphere', 'BooleanUnion', 'MoveObject'). Available categories:",
                    categories = categoryNames
                };
            }

            var queryLower = queryRaw.ToLowerInvariant();
            var modules2 = _rhinoscriptsyntaxApi["modules"] as JObject;
            var results = new List<object>();

            foreach (var mod in modules2!.Properties())
            {
                var methodsArr = (mod.Value as JObject)["methods"] as JArray;
                if (methodsArr == null) continue;

                // A category whose name contains the query returns all of its methods, mirroring
                // the class match in the RhinoCommon lookup.
                bool categoryMatched = mod.Name.ToLowerInvariant().Contains(queryLower);

                var methodMatches = new List<string>();
                foreach (var methodToken in methodsArr)
                {
                    string methodStr = methodToken.ToString();
                    if (methodStr.ToLowerInvariant().Contains(queryLower) || categoryMatched)
                        methodMatches.Add(methodStr);
                }

                // Modules with no category match and no method hit are skipped; with a category
                // match all methods are returned, otherwise only the hits, e.g. "sphere" returns
                // just the sphere-related methods of the matching modules.
                if (!categoryMatched && !methodMatches.Any(m => m.ToLowerInvariant().Contains(queryLower))) continue;

                var matched = categoryMatched
                    ? methodMatches
                    : methodMatches.Where(m => m.ToLowerInvariant().Contains(queryLower)).ToList();

                results.Add(new
                {
                    category = mod.Name,
                    methods = matched
                });
            }

            if (results.Count == 0)
                return new { message = $"No results for '{queryRaw}'. Try a method name (e.g. 'AddLine', 'MoveObject') or category (e.g. 'Curve', 'Transform')." };

            // As with the RhinoCommon lookup, matchCount counts every matching category while only
            // the first ten are returned.
            return new { query = queryRaw, matchCount = results.Count, results = results.Take(10) };
        }

        /// <summary>
        /// Same lazy, load-once pattern and the same three-location search order as the RhinoCommon
        /// loader, but for the rhinoscriptsyntax reference file.
        /// </summary>
        private static void EnsureRhinoscriptsyntaxDocsLoaded()
        {
            if (_rhinoscriptsyntaxApi != null) return;

            var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var resourcePath = Path.Combine(assemblyDir!, "Resources", "rhinoscriptsyntax_api.json");
            if (!File.Exists(resourcePath))
            {
                resourcePath = Path.Combine(assemblyDir!, "..", "..", "..",
                    "plugin", "RhinoMCP", "Resources", "rhinoscriptsyntax_api.json");
            }
            if (!File.Exists(resourcePath))
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                resourcePath = Path.Combine(home, "Documents", "Projects", "rhino-mcp",
                    "plugin", "RhinoMCP", "Resources", "rhinoscriptsyntax_api.json");
            }

            if (!File.Exists(resourcePath))
                throw new InvalidOperationException("rhinoscriptsyntax API reference data not found.");

            _rhinoscriptsyntaxApi = JObject.Parse(File.ReadAllText(resourcePath));
        }

        // ------------------------------------------------------------------
        // User Skills Directory — persistent, survives plugin updates
        // ------------------------------------------------------------------

        private static object SaveUserSkill(JObject p)
        {
            // The skill arrives as a JSON string rather than an object, so it is parsed here and
            // invalid text becomes an error result instead of an exception.
            string skillJson = p["skill_json"]?.ToString();
            if (string.IsNullOrWhiteSpace(skillJson))
                return new { error = "skill_json is required" };

            try
            {
                var skill = JObject.Parse(skillJson);
                string rawId = skill["id"]?.ToString();
                // The id is passed through ValidateResourceId before it becomes a file name; an
                // empty result is reported as a missing id.
                string id = ValidateResourceId(rawId, "Skill id");
                if (string.IsNullOrEmpty(id))
                    return new { error = "Skill must have an 'id' field" };

                // The file is named after the id, so saving a skill with an existing id targets
                // the same path as the earlier one.
                string path = BuildSafeFilePath(UserSkillsDir, id + ".json");
                AtomicWriteFile(path, JsonHelper.ToJson(skill, Formatting.Indented));
                RhinoApp.WriteLine($"[Rhino Elnerio] Skill saved: {id} → {path}");
                return new
                {
                    id,
                    path,
                    message = $"Skill '{skill["name"]}' saved. It will be available in future sessions."
                };
            }
            catch (JsonException ex)
            {
                // Only JSON parse failures are turned into an error object; other exceptions from
                // validation or writing propagate to the caller.
                return new { error = $"Invalid JSON: {ex.Message}" };
            }
        }

        // -- export_skills: copy local user skills to a shareable directory --
        private static object ExportSkills(JObject p)
        {
            // A missing directory and an empty one give the same zero-export result.
            if (!Directory.Exists(UserSkillsDir))
                return new { exported = 0, message = "No user-generated skills found." };

            string[] files = Directory.GetFiles(UserSkillsDir, "*.json");
            if (files.Length == 0)
                return new { exported = 0, message = "No user-generated skills found." };

            string exportDir = WatchCommands.GetExportDir("skills");

            var exported = new List<string>();
            foreach (var f in files)
            {
                try
                {
                    // Files keep their names in the export directory and overwrite any copy
                    // already there.
                    string dest = Path.Combine(exportDir, Path.GetFileName(f));
                    File.Copy(f, dest, true);
                    exported.Add(Path.GetFileNameWithoutExtension(f));
                }
                catch (Exception) { }
            }

            RhinoApp.WriteLine($"[Rhino Elnerio] Exported {exported.Count} skills to: {exportDir}");
            return new
            {
                exported = exported.Count,
                path = exportDir,
                names = exported.ToArray(),
                message = $"Exported {exported.Count} skills to: {exportDir}"
            };
        }

        // -- list_user_skills: show skills available in this Rhino instance --
        private static object ListUserSkills(JObject p)
        {
            // Built-in skills are read from Resources/skills next to the plugin assembly; if the
            // assembly directory is unknown the path becomes relative to the working directory.
            var builtInInfo = new JArray();
            string builtInDir = Path.Combine(
                Path.GetDirectoryName(typeof(CommandHandler).Assembly.Location) ?? "",
                "Resources", "skills");
            if (Directory.Exists(builtInDir))
            {
                foreach (var f in Directory.GetFiles(builtInDir, "*.json"))
                {
                    try
                    {
                        // Each file is fully parsed just to pull id, name and keywords; unreadable
                        // or invalid files are dropped without being reported.
                        var obj = JObject.Parse(File.ReadAllText(f));
                        builtInInfo.Add(new JObject
                        {
                            ["id"] = obj["id"],
                            ["name"] = obj["name"],
                            ["keywords"] = obj["keywords"],
                            ["source"] = "built-in"
                        });
                    }
                    catch (Exception) { }
                }
            }

            var userSkillsInfo = new JArray();
            if (Directory.Exists(UserSkillsDir))
            {
                foreach (var f in Directory.GetFiles(UserSkillsDir, "*.json"))
                {
                    try
                    {
                        var obj = JObject.Parse(File.ReadAllText(f));
                        // User entries also carry the file path, which built-in entries omit, and
                        // are tagged "user" so a caller can tell the two sources apart even when
                        // ids repeat.
                        userSkillsInfo.Add(new JObject
                        {
                            ["id"] = obj["id"],
                            ["name"] = obj["name"],
                            ["keywords"] = obj["keywords"],
                            ["source"] = "user",
                            ["file"] = f
                        });
                    }
                    catch (Exception) { }
                }
            }

            return new
            {
                built_in = builtInInfo.Count,
                user = userSkillsInfo.Count,
                built_in_skills = builtInInfo,
                user_skills = userSkillsInfo
            };
        }

        // -- import_skill: load skills from a shared location into local user directory --
        private static object ImportSkill(JObject p)
        {
            // The source may be a directory of skill files or a single file; the branch below is
            // chosen by which of the two exists.
            string source = SanitizePath(Require(p, "source").ToString());
            string singleSkillId = p["skill_id"]?.ToString() ?? "";
            // An optional skill_id restricts a directory import to the one skill with that
            // validated id; it has no effect in single-file mode.
            string targetedSkillId = string.IsNullOrWhiteSpace(singleSkillId)
                ? ""
                : ValidateResourceId(singleSkillId, "Skill id");

            var imported = new List<object>();

            if (Directory.Exists(source))
            {
                foreach (var f in Directory.GetFiles(source, "*.json"))
                {
                    // Declared outside the try so an error entry can name the skill by id when
                    // parsing got that far, or by file name otherwise.
                    string srcId = null;
                    try
                    {
                        string jsonContent = File.ReadAllText(f);
                        var skill = JObject.Parse(jsonContent);
                        srcId = ValidateResourceId(skill["id"]?.ToString(), "Skill id");
                        // Files without a usable id are skipped without adding any entry, so they
                        // do not appear in the result or the count.
                        if (string.IsNullOrEmpty(srcId)) continue;

                        if (!string.IsNullOrEmpty(targetedSkillId) && srcId != targetedSkillId)
                            continue;

                        // A skill needs both name and steps to be imported; otherwise it is
                        // recorded as skipped rather than written.
                        if (skill["name"] == null || skill["steps"] == null)
                        {
                            imported.Add(new { id = srcId, status = "skipped", reason = "Missing required fields (name, steps)" });
                            continue;
                        }

                        string destPath = BuildSafeFilePath(UserSkillsDir, srcId + ".json");
                        AtomicWriteFile(destPath, JsonHelper.ToJson(skill, Formatting.Indented));
                        imported.Add(new { id = srcId, status = "imported", path = destPath });
                    }
                    catch (Exception ex)
                    {
                        // Per-file failures are recorded and the loop continues, so one bad file
                        // does not stop the rest; e.g. three files where one lacks steps and one
                        // is invalid JSON give count 3 with one imported.
                        imported.Add(new { id = srcId ?? Path.GetFileName(f), status = "error", reason = ex.Message });
                    }
                }
            }
            else if (File.Exists(source))
            {
                // Unlike directory mode, failures in single-file mode are not caught, so a read or
                // parse error propagates as an exception.
                string jsonContent = File.ReadAllText(source);
                var skill = JObject.Parse(jsonContent);
                string srcId = ValidateResourceId(skill["id"]?.ToString(), "Skill id");

                if (string.IsNullOrEmpty(srcId))
                    return new { error = "Skill file missing 'id' field" };
                if (skill["name"] == null || skill["steps"] == null)
                    return new { error = "Skill file missing required fields (name, steps)" };

                string destPath = BuildSafeFilePath(UserSkillsDir, srcId + ".json");
                AtomicWriteFile(destPath, JsonHelper.ToJson(skill, Formatting.Indented));
                imported.Add(new { id = srcId, status = "imported", path = destPath });
            }
            else
            {
                return new { error = $"Source not found: {source}" };
            }

            // count includes skipped and error entries, not just successful imports.
            RhinoApp.WriteLine($"[Rhino Elnerio] Imported {imported.Count} skill(s) from: {source}");
            return new
            {
                imported = imported,
                count = imported.Count
            };
        }

        // -- export_skill: export a single skill to a shared location --
        private static object ExportSkill(JObject p)
        {
            // The id is validated before it is used to build either the user or the built-in file
            // path.
            string skillId = ValidateResourceId(Require(p, "skill_id").ToString(), "Skill id");
            string destination = p["destination"]?.ToString();

            // With no destination given, exports go to a skills export folder under the roaming
            // application data directory.
            if (string.IsNullOrEmpty(destination))
            {
                destination = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RhinoElnerio", "exports", "skills");
            }
            destination = SanitizePath(destination);

            // The destination directory is created before the skill is looked up, so it exists
            // even when the skill is not found.
            Directory.CreateDirectory(destination);

            string userSkillPath = BuildSafeFilePath(UserSkillsDir, skillId + ".json");
            string skillJson = null;

            // A user skill takes precedence over a built-in skill with the same id.
            if (File.Exists(userSkillPath))
            {
                skillJson = File.ReadAllText(userSkillPath);
            }
            else
            {
                string builtInDir = Path.Combine(
                    Path.GetDirectoryName(typeof(CommandHandler).Assembly.Location) ?? "",
                    "Resources", "skills");
                string builtInPath = Path.Combine(builtInDir, skillId + ".json");
                if (File.Exists(builtInPath))
                    skillJson = File.ReadAllText(builtInPath);
            }

            if (skillJson == null)
                return new { error = $"Skill not found: {skillId}" };

            var skill = JObject.Parse(skillJson);
            // Export metadata is added to the copy only; the source skill file is left unchanged.
            // The timestamp uses the round-trip "o" format in UTC.
            skill["exported_at"] = DateTime.UtcNow.ToString("o");
            skill["exported_from"] = "RhinoElnerio";

            string safeDest = BuildSafeFilePath(destination, skillId + ".json");
            AtomicWriteFile(safeDest, JsonHelper.ToJson(skill, Formatting.Indented));

            RhinoApp.WriteLine($"[Rhino Elnerio] Skill '{skillId}' exported to: {safeDest}");

            return new
            {
                exported = true,
                skill_id = skillId,
                destination = safeDest,
                message = $"Skill '{skillId}' exported to {safeDest}"
            };
        }

        // -- Helpers --

        private static bool BoxesOverlap(BoundingBox a, BoundingBox b)
        {
            // Overlap test with a fixed 0.001 slack on every axis, so boxes that merely touch
            // count as overlapping; e.g. a.Max.X = 5 and b.Min.X = 5.0005 passes because 5 >
            // 4.9995.
            return a.Min.X < b.Max.X + 0.001 && a.Max.X > b.Min.X - 0.001
                && a.Min.Y < b.Max.Y + 0.001 && a.Max.Y > b.Min.Y - 0.001
                && a.Min.Z < b.Max.Z + 0.001 && a.Max.Z > b.Min.Z - 0.001;
        }

        /// <summary>
        /// Throws a descriptive error when two sets of Breps are clearly apart, comparing the union
        /// bounding box of each set; null Breps are ignored.
        /// </summary>
        private static void CheckBooleanOverlap(Brep[] setA, Brep[] setB, string operation)
        {
            var bboxA = BoundingBox.Empty;
            foreach (var b in setA) { if (b != null) bboxA.Union(b.GetBoundingBox(true)); }
            var bboxB = BoundingBox.Empty;
            foreach (var b in setB) { if (b != null) bboxB.Union(b.GetBoundingBox(true)); }

            // If either set has no valid box (empty or all null) the check is skipped and the
            // boolean call itself decides.
            if (!bboxA.IsValid || !bboxB.IsValid) return;

            if (!BoxesOverlap(bboxA, bboxB))
            {
                var centerA = bboxA.Center;
                var centerB = bboxB.Center;
                double centerDist = centerA.DistanceTo(centerB);
                // The gap estimate subtracts half of each box diagonal from the centre distance;
                // e.g. centres 10 apart with diagonals of 2 each gives 10 − (1 + 1) = 8, reported
                // as "~8.0".
                double gap = centerDist - (bboxA.Diagonal.Length / 2.0 + bboxB.Diagonal.Length / 2.0);
                // The estimate can go negative for boxes that are apart on one axis but large on
                // others; clamping to 0 makes such cases pass the tolerance check below.
                if (gap < 0) gap = 0;

                // Gaps within ten times the model tolerance are let through, so near-touching
                // objects still reach the boolean operation.
                if (gap < Doc.ModelAbsoluteTolerance * 10)
                    return;

                throw new InvalidOperationException(
                    $"{operation} failed: objects don't overlap. " +
                    $"Gap between bounding boxes is ~{gap:F1} units. " +
                    $"Move or resize objects so they intersect before retrying.");
            }
        }

        /// <summary>
        /// Needs at least one overlapping pair among the inputs; fewer than two Breps are left for
        /// the union call to handle.
        /// </summary>
        private static void CheckUnionOverlap(Brep[] breps)
        {
            if (breps.Length < 2)
                return;

            // Check every pair for overlap. If ANY pair overlaps,
            // the union has a chance. If NO pair overlaps anywhere, it's doomed.
            for (int i = 0; i < breps.Length - 1; i++)
            {
                // A null Brep or invalid box ends the check without an error, leaving the decision
                // to the union call.
                var bboxI = breps[i]?.GetBoundingBox(true) ?? BoundingBox.Empty;
                if (!bboxI.IsValid)
                    return;
                for (int j = i + 1; j < breps.Length; j++)
                {
                    var bboxJ = breps[j]?.GetBoundingBox(true) ?? BoundingBox.Empty;
                    if (!bboxJ.IsValid)
                        return;
                    if (BoxesOverlap(bboxI, bboxJ))
                        return; // at least one overlap exists, let the operation try
                }
            }

            throw new InvalidOperationException(
                "Boolean union failed: no objects overlap each other. " +
                "Objects must intersect for boolean union. Reposition them so they overlap.");
        }

        /// <summary>
        /// Reports whether either set's union box lies inside the other's in X and Y within twice
        /// the model tolerance; Z is not compared. For example, a box spanning X and Y from −2 to 2
        /// inside one spanning −5 to 5 returns true at any heights.
        /// </summary>
        private static bool IsCoaxialContained(Brep[] setA, Brep[] setB)
        {
            var bboxA = BoundingBox.Empty;
            foreach (var b in setA) { if (b != null) bboxA.Union(b.GetBoundingBox(true)); }
            var bboxB = BoundingBox.Empty;
            foreach (var b in setB) { if (b != null) bboxB.Union(b.GetBoundingBox(true)); }

            if (!bboxA.IsValid || !bboxB.IsValid) return false;

            double tol = Doc.ModelAbsoluteTolerance * 2.0;

            bool bContainsA = bboxB.Min.X >= bboxA.Min.X - tol
                           && bboxB.Max.X <= bboxA.Max.X + tol
                           && bboxB.Min.Y >= bboxA.Min.Y - tol
                           && bboxB.Max.Y <= bboxA.Max.Y + tol;

            bool aContainsB = bboxA.Min.X >= bboxB.Min.X - tol
                           && bboxA.Max.X <= bboxB.Max.X + tol
                           && bboxA.Min.Y >= bboxB.Min.Y - tol
                           && bboxA.Max.Y <= bboxB.Max.Y + tol;

            return bContainsA || aContainsB;
        }

        // -- boolean_union --

        private static object BooleanUnion(JObject p)
        {
            // FindObjectOrThrow makes the whole command fail if any id is not a Brep object,
            // before any geometry is touched.
            var ids = GetGuids(p, "ids");
            var breps = ids.Select(id => FindObjectOrThrow<BrepObject>(id).BrepGeometry).ToArray();
            CheckUnionOverlap(breps);

            double tolerance = Doc.ModelAbsoluteTolerance;

            // CreateBooleanUnion can return fewer or more Breps than were passed in, so new_ids
            // need not match the input count.
            var results = Brep.CreateBooleanUnion(breps, tolerance);

            // Strategy 2: relax tolerance
            if (results == null || results.Length == 0)
            {
                // The retry runs only when the model tolerance is below 0.01; e.g. 0.001 retries
                // at 0.01, while 0.01 or larger gets no second attempt.
                var relaxed = tolerance * 10.0;
                if (tolerance < 0.01)
                    results = Brep.CreateBooleanUnion(breps, relaxed);
            }

            // Sources are deleted only after a result exists, so a failed union leaves the
            // document unchanged, as the message states.
            if (results == null || results.Length == 0)
                throw new InvalidOperationException(
                    "Boolean union failed — source objects have NOT been deleted.");

            // Each deleted source id is also unregistered so GuidRegistry does not keep ids that
            // no longer exist in the document.
            foreach (var id in ids)
            {
                Doc.Objects.Delete(id, true);
                GuidRegistry.Unregister(id);
            }

            // Result Breps are added as new objects and their fresh GUIDs are returned as strings;
            // the redraw makes the change visible in the viewports.
            var newIds = results.Select(b => Doc.Objects.AddBrep(b).ToString()).ToList();
            Doc.Views.Redraw();
            return new { new_ids = newIds };
        }

        // -- boolean_difference --

        private static object BooleanDifference(JObject p) =>
            PerformTwoSetBoolean(p, "Boolean difference",
                (a, b, t) => Brep.CreateBooleanDifference(a, b, t));

        // -- boolean_intersection --

        private static object BooleanIntersection(JObject p) =>
            PerformTwoSetBoolean(p, "Boolean intersection",
                (a, b, t) => Brep.CreateBooleanIntersection(a, b, t));
    }
}
