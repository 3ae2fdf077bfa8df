/*
 * Serves three groups of plugin commands: a single wireframe preview that is shown, then committed
 * to the document or discarded; read-only lookup of building-code reference data and a size check
 * of document objects against it; and tagging document objects with BIM element types stored as
 * user strings. Code and schema data come from two JSON files that are loaded on first use and
 * then kept for later calls. Each handler takes its parameters as a JObject and returns an
 * anonymous object as the reply, or throws ArgumentException or InvalidOperationException.
 * PreviewGeometry must run before ConfirmPreview, and SetElementType writes the "bim:type" key and
 * prefixed property keys that GetElementType and FilterByElementType read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Collections;
using Rhino.Render;
using Rhino.Display;
using Rhino.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino.Commands;
using Material = Rhino.DocObjects.Material;
using RhinoViewport = Rhino.Display.RhinoViewport;

namespace RhinoElnerio
{
    public static partial class CommandHandler
    {
        // ── Preview ──────────────────────────────────────────────────────────

        static object PreviewGeometry(JObject p)
        {
            // Only one shape is built per call, but it goes into a list because that is what
            // SetPreview takes.
            var geoms = new System.Collections.Generic.List<Rhino.Geometry.GeometryBase>();
            // A missing type falls back to a box. The switch compares in lower case, but the reply
            // echoes the text as given.
            var type = p["type"]?.ToString() ?? "box";

            switch (type.ToLowerInvariant())
            {
                case "box":
                {
                    // The plane sits at the corner with a +Z normal, so the intervals run from the
                    // corner along +X, +Y and +Z. For example, corner (5,0,0) with width 10 gives
                    // X from 5 to 15.
                    var corner = p["corner"] != null ? GetPoint(p["corner"]) : Rhino.Geometry.Point3d.Origin;
                    var w = p["width"]?.Value<double>() ?? 10;
                    var d = p["depth"]?.Value<double>() ?? 10;
                    var h = p["height"]?.Value<double>() ?? 10;
                    var pl = new Rhino.Geometry.Plane(corner, Rhino.Geometry.Vector3d.ZAxis);
                    var box = new Rhino.Geometry.Box(pl, new Rhino.Geometry.Interval(0, w), new Rhino.Geometry.Interval(0, d), new Rhino.Geometry.Interval(0, h));
                    // ToBrep can return null. The brep is then not added, and the empty-list check
                    // after the switch throws.
                    var brep = box.ToBrep();
                    if (brep != null) geoms.Add(brep);
                    break;
                }
                case "sphere":
                {
                    // The sphere defaults to the origin with radius 10 when center or radius is
                    // missing.
                    var center = p["center"] != null ? GetPoint(p["center"]) : Rhino.Geometry.Point3d.Origin;
                    var radius = p["radius"]?.Value<double>() ?? 10;
                    var sphere = new Rhino.Geometry.Sphere(center, radius);
                    var brep = sphere.ToBrep();
                    if (brep != null) geoms.Add(brep);
                    break;
                }
                case "cylinder":
                {
                    var baseCenter = p["base"] != null ? GetPoint(p["base"]) : Rhino.Geometry.Point3d.Origin;
                    var radius = p["radius"]?.Value<double>() ?? 5;
                    var height = p["height"]?.Value<double>() ?? 10;
                    // The base circle lies in a horizontal plane through the base point, and the
                    // cylinder rises along +Z. For example, base (0,0,2) with height 10 gives a
                    // top at z = 12.
                    var circle = new Rhino.Geometry.Circle(new Rhino.Geometry.Plane(baseCenter, Rhino.Geometry.Vector3d.ZAxis), radius);
                    var cyl = new Rhino.Geometry.Cylinder(circle, height);
                    // Both arguments true caps the top and bottom, giving a closed solid rather
                    // than an open tube.
                    var brep = cyl.ToBrep(true, true);
                    if (brep != null) geoms.Add(brep);
                    break;
                }
                default:
                    // An unknown type throws before the conduit is touched, so this call does not
                    // change what is already on screen.
                    throw new ArgumentException($"Unknown preview geometry type: {type}");
            }

            // This is reached only when the chosen shape's ToBrep returned null.
            if (geoms.Count == 0)
                throw new InvalidOperationException("Failed to create preview geometry.");

            // The geometry goes to the shared PreviewConduit instance, which ConfirmPreview and
            // CancelPreview read later. Nothing is added to the document at this stage.
            UI.PreviewConduit.Instance.SetPreview(geoms);
            return new { message = "Preview shown as wireframe overlay. Call confirm_preview to commit or cancel_preview to discard.", type };
        }

        static object ConfirmPreview(JObject p)
        {
            var conduit = UI.PreviewConduit.Instance;
            // Confirming with nothing staged is an error rather than a silent no-op.
            if (!conduit.HasPreview)
                throw new InvalidOperationException("No preview geometry to confirm.");

            // BakeToDocument returns the ids of the objects it added. An empty result is treated
            // as failure.
            var ids = conduit.BakeToDocument();
            if (ids.Count == 0)
                throw new InvalidOperationException("Failed to bake preview geometry to document.");

            // Ids are returned as strings so the caller can pass them to later commands.
            return new { message = $"Preview committed: {ids.Count} object(s) added to document.", object_ids = ids.Select(id => id.ToString()).ToList() };
        }

        static object CancelPreview(JObject p)
        {
            // Clear is called without checking HasPreview, so cancelling with nothing staged still
            // succeeds.
            UI.PreviewConduit.Instance.Clear();
            return new { message = "Preview cleared." };
        }

        // ── Building Code Reference ──────────────────────────────────────────

        static object LookupBuildingCode(JObject p)
        {
            // Loads the reference JSON on the first call; later calls reuse the parsed object.
            EnsureBuildingCodesLoaded();

            // Both filters are optional; a null or empty value selects the list mode further down.
            var category = p["category"]?.ToString()?.ToLowerInvariant();
            var standard = p["standard"]?.ToString()?.ToLowerInvariant();

            // The data must hold an object under "categories" whose property names are the
            // category keys.
            var categories = _buildingCodes["categories"] as JObject;
            if (categories is null)
                throw new InvalidOperationException("Building codes data not loaded.");

            // If no category specified, return the list of available categories
            if (string.IsNullOrEmpty(category))
            {
                var list = new List<object>();
                // Each entry carries the category name, its description (empty if missing) and the
                // names of its standards (an empty list if there is no "standards" object).
                foreach (var prop in categories.Properties())
                {
                    var desc = prop.Value["description"]?.ToString() ?? "";
                    var standards = (prop.Value["standards"] as JObject)?.Properties().Select(s => s.Name).ToList() ?? new List<string>();
                    list.Add(new { category = prop.Name, description = desc, standards });
                }
                return new { message = "Available building code categories. Specify a category for details.", categories = list };
            }

            // Find matching category
            JProperty? matchedCategory = null;
            // The first pass looks for an exact, case-insensitive name match.
            foreach (var prop in categories.Properties())
            {
                if (prop.Name.Equals(category, StringComparison.OrdinalIgnoreCase))
                {
                    matchedCategory = prop;
                    break;
                }
            }

            if (matchedCategory is null)
            {
                // The fallback accepts containment in either direction, so "stair" finds "stairs"
                // and "stairs_residential" also finds "stairs". The first hit in document order
                // wins.
                foreach (var prop in categories.Properties())
                {
                    if (prop.Name.IndexOf(category, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        category.IndexOf(prop.Name, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        matchedCategory = prop;
                        break;
                    }
                }
            }

            if (matchedCategory is null)
            {
                // The error lists every category name so the caller can retry with a valid one.
                var available = categories.Properties().Select(c => c.Name).ToList();
                throw new ArgumentException($"Category '{category}' not found. Available: {string.Join(", ", available)}");
            }

            var catData = matchedCategory.Value as JObject;
            // A category without a "standards" object makes the lookup fail just below.
            var standardsData = catData["standards"] as JObject;

            if (standardsData is null)
                throw new InvalidOperationException($"No standards found in category '{matchedCategory.Name}'.");

            // If no standard specified, return this category's standards
            if (string.IsNullOrEmpty(standard))
            {
                // Returns the category's whole standards object unchanged. "millimeters" is a
                // fixed label and is not read from the data.
                return new
                {
                    category = matchedCategory.Name,
                    categoryDescription = catData["description"]?.ToString() ?? "",
                    units = "millimeters",
                    standards = standardsData
                };
            }

            // Find matching standard
            JProperty? matchedStandard = null;
            // Standards are matched the same way: exact name first, then the two-way containment
            // fallback.
            foreach (var prop in standardsData.Properties())
            {
                if (prop.Name.Equals(standard, StringComparison.OrdinalIgnoreCase))
                {
                    matchedStandard = prop;
                    break;
                }
            }

            if (matchedStandard is null)
            {
                foreach (var prop in standardsData.Properties())
                {
                    if (prop.Name.IndexOf(standard, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        standard.IndexOf(prop.Name, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        matchedStandard = prop;
                        break;
                    }
                }
            }

            if (matchedStandard is null)
            {
                var available = standardsData.Properties().Select(s => s.Name).ToList();
                throw new ArgumentException($"Standard '{standard}' not found in '{matchedCategory.Name}'. Available: {string.Join(", ", available)}");
            }

            // The matched standard's value is returned as raw JSON, so its shape is whatever the
            // data file holds.
            return new
            {
                category = matchedCategory.Name,
                standard = matchedStandard.Name,
                units = "millimeters",
                data = matchedStandard.Value
            };
        }

        /// <summary>
        /// Builds the same summary as LookupBuildingCode's list mode, adding a count of standards
        /// per category.
        /// </summary>
        static object ListBuildingCodes(JObject p)
        {
            EnsureBuildingCodesLoaded();

            var categories = _buildingCodes["categories"] as JObject;
            if (categories is null)
                throw new InvalidOperationException("Building codes data not loaded.");

            var list = new List<object>();
            foreach (var prop in categories.Properties())
            {
                var desc = prop.Value["description"]?.ToString() ?? "";
                var standards = (prop.Value["standards"] as JObject)?.Properties().Select(s => s.Name).ToList() ?? new List<string>();
                list.Add(new { category = prop.Name, description = desc, standardCount = standards.Count, standards });
            }

            // The "meta" block is optional; without it, or without "sources" inside it, sources is
            // an empty list.
            var meta = _buildingCodes["meta"] as JObject;

            return new
            {
                message = "Building code reference data. Use lookup_building_code with category and optional standard for specific values.",
                sources = meta?["sources"]?.ToObject<List<string>>() ?? new List<string>(),
                units = "millimeters",
                categories = list
            };
        }

        // ── Building Code Validation ──────────────────────────────────────────

        static object ValidateAgainstCode(JObject p)
        {
            EnsureBuildingCodesLoaded();

            // The ids must be a non-empty JSON array. Each element is parsed as a GUID further
            // down.
            var objIds = p["object_ids"] as JArray;
            if (objIds is null || objIds.Count == 0)
                throw new ArgumentException("object_ids is required (array of GUIDs).");

            var codeType = p["code_type"]?.ToString()?.ToLowerInvariant();
            if (string.IsNullOrEmpty(codeType))
                throw new ArgumentException("code_type is required (e.g., 'doors', 'stairs', 'ramps').");

            // The standard filter is optional. The reply reports "default" when it is absent.
            var standardFilt = p["standard"]?.ToString()?.ToLowerInvariant();

            var categories = _buildingCodes["categories"] as JObject;
            JObject? rules = null;

            // Here the category is matched only by two-way containment, with no exact pass first.
            // The first category in document order that matches is used, and the loop stops there
            // whether or not rules are found.
            foreach (var prop in categories.Properties())
            {
                if (prop.Name.IndexOf(codeType, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    codeType.IndexOf(prop.Name, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var std = (prop.Value as JObject)["standards"] as JObject;
                    // A matched category without a "standards" object ends the search with no
                    // rules, which throws below.
                    if (std is null) break;
                    // A given filter matches a standard whose name contains it. If none matches,
                    // rules stay null: the first-standard fallback runs only when no filter was
                    // given, so the call throws.
                    if (!string.IsNullOrEmpty(standardFilt))
                    {
                        foreach (var sp in std.Properties())
                        {
                            if (sp.Name.IndexOf(standardFilt, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                rules = sp.Value as JObject;
                                break;
                            }
                        }
                    }
                    if (rules is null && string.IsNullOrEmpty(standardFilt))
                    {
                        // With no filter, the first standard in document order supplies the rules.
                        var first = std.Properties().FirstOrDefault();
                        rules = first?.Value as JObject;
                    }
                    break;
                }
            }

            // Every object check needs a rule set, so the call fails before any object is read.
            if (rules is null)
                throw new ArgumentException($"No building code data found for type='{codeType}', standard='{standardFilt ?? "any"}'.");

            var doc = Doc;
            if (doc is null)
                throw new InvalidOperationException("No active document.");

            var results = new List<object>();

            foreach (JToken item in objIds)
            {
                // Guid.Parse throws on a malformed id, which aborts the whole call instead of
                // adding a per-object result.
                var objId = Guid.Parse(item.ToString());
                var rhinoObj = doc.Objects.FindId(objId);
                // A valid id with no matching object is reported as non-compliant and checking
                // continues with the next one.
                if (rhinoObj is null)
                {
                    results.Add(new { id = item.ToString(), compliant = false, reason = "Object not found" });
                    continue;
                }

                // Sizes are the extents of a world-axis-aligned bounding box, so a rotated object
                // is measured by its axis-aligned box. The extents are compared directly with the
                // rule numbers, with no unit conversion.
                var bbox = rhinoObj.Geometry.GetBoundingBox(true);
                var sizeX = bbox.Max.X - bbox.Min.X;
                var sizeY = bbox.Max.Y - bbox.Min.Y;
                var sizeZ = bbox.Max.Z - bbox.Min.Z;

                var violations = new List<object>();
                var suggestions = new List<string>();

                // Each property of the selected standard is treated as one rule.
                foreach (var ruleProp in rules.Properties())
                {
                    var ruleName = ruleProp.Name.ToLowerInvariant();
                    var ruleVal = ruleProp.Value;

                    double? minVal = null;
                    double? maxVal = null;

                    // A rule is either an object with optional "min" and "max" values or a bare
                    // number read as a minimum. Strings, arrays and other tokens are skipped.
                    if (ruleVal is JObject ruleObj)
                    {
                        minVal = ruleObj["min"] != null ? (double?)ruleObj["min"].Value<double>() : null;
                        maxVal = ruleObj["max"] != null ? (double?)ruleObj["max"].Value<double>() : null;
                    }
                    else if (ruleVal.Type == JTokenType.Integer || ruleVal.Type == JTokenType.Float)
                    {
                        minVal = ruleVal.Value<double>();
                    }
                    else
                    {
                        continue;
                    }

                    double? geomMeasure = null;
                    // The rule name picks which extent to measure, checked in this order, so a
                    // name containing both "width" and "height" is measured as a width. Names that
                    // match no keyword are not checked. For example, a door box of 900 × 50 × 2100
                    // against clear_width min 850 uses max(900, 50) = 900 and passes. A stair of
                    // 1000 × 3000 against width min 1100 uses min(1000, 3000) = 1000 and fails.
                    if (ruleName.Contains("width") || ruleName.Contains("clear_width") || ruleName.Contains("opening"))
                        // Doors and windows span their longer plan side; corridors, stairs and ramps are as wide as their shorter one.
                        geomMeasure = codeType.Contains("door") || codeType.Contains("window") ? Math.Max(sizeX, sizeY) : Math.Min(sizeX, sizeY);
                    else if (ruleName.Contains("height") || ruleName.Contains("clear_height") || ruleName.Contains("headroom"))
                        geomMeasure = sizeZ;
                    else if (ruleName.Contains("depth") || ruleName.Contains("landing"))
                        geomMeasure = Math.Max(sizeX, sizeY);

                    // Each violation records the actual value rounded to one decimal. The
                    // suggestion text prints it with no decimals, so 849.6 shows as 850 in the
                    // suggestion.
                    if (geomMeasure.HasValue)
                    {
                        if (minVal.HasValue && geomMeasure.Value < minVal.Value)
                        {
                            violations.Add(new { rule = ruleProp.Name, required = minVal.Value, actual = Math.Round(geomMeasure.Value, 1), unit = "mm" });
                            suggestions.Add($"Increase {ruleProp.Name} from {geomMeasure.Value:F0}mm to at least {minVal.Value}mm");
                        }
                        if (maxVal.HasValue && geomMeasure.Value > maxVal.Value)
                        {
                            violations.Add(new { rule = ruleProp.Name, required = maxVal.Value, actual = Math.Round(geomMeasure.Value, 1), unit = "mm" });
                            suggestions.Add($"Reduce {ruleProp.Name} from {geomMeasure.Value:F0}mm to at most {maxVal.Value}mm");
                        }
                    }
                }

                // An object counts as compliant when no rule failed, which includes the case where
                // no rule name matched any measure.
                results.Add(new
                {
                    id = item.ToString(),
                    compliant = violations.Count == 0,
                    size = new { width = Math.Round(sizeX, 1), depth = Math.Round(sizeY, 1), height = Math.Round(sizeZ, 1) },
                    violations,
                    suggestions
                });
            }

            // The reply uses the lowered code type and filter as given, not the names of the
            // category and standard that matched.
            return new { codeType, standard = standardFilt ?? "default", units = "millimeters", results };
        }

        // ── BIM Property Schemas ─────────────────────────────────────────────

        static object SetElementType(JObject p)
        {
            // Schemas are loaded before the lookup because the element type must exist in them.
            EnsureBimSchemasLoaded();
            var id = Require(p, "id").ToString();
            var elementType = Require(p, "element_type").ToString().ToLowerInvariant();
            var properties = p["properties"] as JObject;

            // The schema is looked up by the exact lower-cased type name; there is no containment
            // fallback here.
            var schemas = _bimSchemas["schemas"] as JObject;
            var schema = schemas?[elementType] as JObject;
            if (schema is null)
            {
                var available = schemas?.Properties().Select(s => s.Name).ToList() ?? new List<string>();
                throw new ArgumentException($"Unknown element type '{elementType}'. Available: {string.Join(", ", available)}");
            }

            // Properties are stored under the schema's "prefix", or under "bim:<type>:" when the
            // schema has none.
            var prefix = schema["prefix"]?.ToString() ?? $"bim:{elementType}:";
            var schemaProps = schema["properties"] as JObject;

            // Find object in document
            var doc = Doc;
            // Guid.Parse throws on a malformed id before the document is searched.
            var objId = Guid.Parse(id);
            var rhinoObj = doc.Objects.FindId(objId);
            if (rhinoObj is null)
                throw new ArgumentException($"Object '{id}' not found.");

            // Set BIM type
            rhinoObj.Attributes.SetUserString("bim:type", elementType);

            // Set properties with prefix
            var setProps = new List<string>();
            // Properties are optional; without them only the type tag is written. Keys are
            // lower-cased, and keys not in the schema are still stored.
            if (properties != null)
            {
                foreach (var prop in properties.Properties())
                {
                    var key = prop.Name.ToLowerInvariant();
                    var schemaDef = schemaProps?[key] as JObject;

                    if (schemaDef != null)
                    {
                        // Validate against enum if defined
                        var enumArr = schemaDef["enum"] as JArray;
                        // The enum check runs only for schema properties that define "enum". It
                        // compares in lower case, but the stored value keeps the original text.
                        if (enumArr != null)
                        {
                            var val = prop.Value.ToString().ToLowerInvariant();
                            var allowed = enumArr.Select(e => e.ToString().ToLowerInvariant()).ToList();
                            if (!allowed.Contains(val))
                                throw new ArgumentException($"Invalid value '{prop.Value}' for {key}. Allowed: {string.Join(", ", allowed)}");
                        }
                    }

                    // Use bim: prefix for namespaced keys
                    var bimKey = prefix + key;
                    // The value is stored as the token's text, so a JSON number such as 2.5 is
                    // stored as its string form.
                    rhinoObj.Attributes.SetUserString(bimKey, prop.Value.ToString());
                    setProps.Add(key);
                }
            }

            // Attribute edits made through rhinoObj.Attributes are written to the document object
            // here.
            rhinoObj.CommitChanges();

            return new
            {
                id = id,
                type = elementType,
                properties = setProps,
                @namespace = prefix
            };
        }

        static object GetElementType(JObject p)
        {
            // Reads the type tag first; schemas are loaded only if a type is set.
            var id = Require(p, "id").ToString();

            // Find object in document
            var doc = Doc;
            var objId = Guid.Parse(id);
            var rhinoObj = doc.Objects.FindId(objId);
            if (rhinoObj is null)
                throw new ArgumentException($"Object '{id}' not found.");

            // An absent or empty "bim:type" gives a reply with a null type instead of an error.
            var bimType = rhinoObj.Attributes.GetUserString("bim:type");
            if (string.IsNullOrEmpty(bimType))
                return new { id, type = (string?)null, message = "No BIM element type set on this object." };

            EnsureBimSchemasLoaded();
            var schemas = _bimSchemas["schemas"] as JObject;
            var schema = schemas?[bimType] as JObject;
            // The prefix is worked out the same way as in SetElementType, so the keys it wrote are
            // found again. A type with no schema falls back to "bim:<type>:".
            var prefix = schema?["prefix"]?.ToString() ?? $"bim:{bimType}:";

            // Collect all bim: properties
            var propObj = new JObject();
            // Every user string on the object is scanned, and the prefix is stripped from matching
            // keys. For example, "bim:door:width" becomes "width".
            var allKeys = rhinoObj.Attributes.GetUserStrings();
            if (allKeys != null)
            {
                foreach (var key in allKeys.AllKeys)
                {
                    // StartsWith without a comparison argument is case-sensitive, so only keys
                    // with the exact prefix casing are returned.
                    if (key.StartsWith(prefix))
                    {
                        var propName = key.Substring(prefix.Length);
                        propObj[propName] = allKeys[key];
                    }
                }
            }

            return new
            {
                id,
                type = bimType,
                properties = propObj
            };
        }

        /// <summary>
        /// Lists each schema with its prefix and property names, marking a property "(required)"
        /// when its "required" flag is true.
        /// </summary>
        static object ListBimSchemas(JObject p)
        {
            EnsureBimSchemasLoaded();
            var schemas = _bimSchemas["schemas"] as JObject;

            var list = new List<object>();
            foreach (var prop in schemas.Properties())
            {
                var schema = prop.Value as JObject;
                var props = schema["properties"] as JObject;
                var propNames = props?.Properties().Select(pr => {
                    var required = pr.Value["required"]?.Value<bool>() ?? false;
                    return required ? $"{pr.Name} (required)" : pr.Name;
                }).ToList() ?? new List<string>();

                list.Add(new { type = prop.Name, prefix = schema["prefix"]?.ToString(), properties = propNames });
            }

            return new { schemas = list };
        }

        static object FilterByElementType(JObject p)
        {
            // The element type is lower-cased to match the lower-cased value SetElementType
            // stores.
            var elementType = Require(p, "element_type").ToString().ToLowerInvariant();
            var filterProp = p["property"]?.ToString()?.ToLowerInvariant();
            var filterVal = p["value"]?.ToString();

            var doc = Doc;
            if (doc is null)
                throw new InvalidOperationException("No active document.");

            EnsureBimSchemasLoaded();
            var schemas = _bimSchemas["schemas"] as JObject;
            var schema = schemas?[elementType] as JObject;
            // The prefix is derived as in SetElementType, so filter keys line up with the stored
            // ones.
            var prefix = schema?["prefix"]?.ToString() ?? $"bim:{elementType}:";

            var matching = new List<object>();

            foreach (var rhinoObj in doc.Objects)
            {
                // The "bim:type" value must equal the type exactly; untagged objects return null
                // and are skipped.
                if (rhinoObj.Attributes.GetUserString("bim:type") != elementType)
                    continue;

                // The property filter applies only when both a property name and a value are
                // given. The name is lower-cased like stored keys, and the value comparison
                // ignores case.
                if (!string.IsNullOrEmpty(filterProp) && !string.IsNullOrEmpty(filterVal))
                {
                    var val = rhinoObj.Attributes.GetUserString($"{prefix}{filterProp}");
                    if (val == null || !val.Equals(filterVal, StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                // A null object name is reported as an empty string.
                matching.Add(new { id = rhinoObj.Id.ToString(), name = rhinoObj.Name ?? "" });
            }

            return new { type = elementType, count = matching.Count, objects = matching };
        }

        /// <summary>
        /// Parses building_codes.json once and caches it. It tries, in order, a Resources folder
        /// next to the plugin assembly, a Resources folder three directory levels up in a source
        /// layout, and a fixed folder under the user's Documents directory. A JSON parse error
        /// propagates to the caller and leaves nothing cached.
        /// </summary>
        static void EnsureBuildingCodesLoaded()
        {
            if (_buildingCodes != null) return;

            var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var path = Path.Combine(assemblyDir, "Resources", "building_codes.json");
            if (!File.Exists(path))
                path = Path.Combine(assemblyDir, "..", "..", "..", "plugin", "RhinoMCP", "Resources", "building_codes.json");
            if (!File.Exists(path))
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "Projects", "rhino-mcp", "plugin", "RhinoMCP", "Resources", "building_codes.json");

            if (!File.Exists(path))
                throw new InvalidOperationException("Building codes reference data not found.");

            var json = File.ReadAllText(path);
            _buildingCodes = JObject.Parse(json);
        }

        /// <summary>
        /// Uses the same search order and caching as EnsureBuildingCodesLoaded, but for
        /// bim_schemas.json.
        /// </summary>
        static void EnsureBimSchemasLoaded()
        {
            if (_bimSchemas != null) return;

            var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var path = Path.Combine(assemblyDir, "Resources", "bim_schemas.json");
            if (!File.Exists(path))
                path = Path.Combine(assemblyDir, "..", "..", "..", "plugin", "RhinoMCP", "Resources", "bim_schemas.json");
            if (!File.Exists(path))
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "Projects", "rhino-mcp", "plugin", "RhinoMCP", "Resources", "bim_schemas.json");

            if (!File.Exists(path))
                throw new InvalidOperationException("BIM schemas data not found.");

            var json = File.ReadAllText(path);
            _bimSchemas = JObject.Parse(json);
        }
    }
}
