using System;
using System.Collections.Generic;
using System.Linq;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Pre-flight validation for GH definition JSON before execution.
    /// Catches structural issues that would otherwise surface as cryptic GH errors.
    /// </summary>
    public static class GHDefinitionValidator
    {
        /// <summary>Component types that are usually left without connections on purpose.</summary>
        private static readonly HashSet<string> LegitimatelyUnconnected = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Number Slider", "Panel", "Boolean Toggle", "Value List", "MD Slider", "Gene Pool",
            "Colour Swatch", "Color Swatch", "Button", "Scribble"
        };

        public static GHValidationResult Validate(GHDefinitionJson definition)
        {
            var errors = new List<string>();
            var warnings = new List<string>();

            if (definition == null)
            {
                errors.Add("Definition is null");
                return new GHValidationResult(errors, warnings);
            }

            if (definition.Components == null || definition.Components.Count == 0)
            {
                errors.Add("No components in definition");
                return new GHValidationResult(errors, warnings);
            }

            // Check for duplicate IDs
            var ids = new HashSet<string>();
            foreach (var comp in definition.Components)
            {
                if (string.IsNullOrEmpty(comp.Id))
                    errors.Add("Component missing id");
                else if (!ids.Add(comp.Id))
                    errors.Add("Duplicate component id: " + comp.Id);

                if (string.IsNullOrEmpty(comp.Type))
                    errors.Add("Component '" + comp.Id + "' missing type");
            }

            // Check connections reference valid IDs
            if (definition.Connections != null)
            {
                foreach (var conn in definition.Connections)
                {
                    if (string.IsNullOrEmpty(conn.From))
                        errors.Add("Connection missing 'from' field");
                    else if (!ids.Contains(conn.From))
                        errors.Add("Connection references unknown source: " + conn.From);

                    if (string.IsNullOrEmpty(conn.To))
                        errors.Add("Connection missing 'to' field");
                    else if (!ids.Contains(conn.To))
                        errors.Add("Connection references unknown target: " + conn.To);

                    if (!string.IsNullOrEmpty(conn.From) && conn.From == conn.To)
                        warnings.Add("Self-connection on component: " + conn.From);

                    if (string.IsNullOrEmpty(conn.FromOutput))
                        errors.Add("Connection from '" + conn.From + "' missing 'from_output' field");

                    if (string.IsNullOrEmpty(conn.ToInput))
                        errors.Add("Connection to '" + conn.To + "' missing 'to_input' field");
                }
            }

            // Check values reference valid components
            if (definition.Values != null)
            {
                foreach (var val in definition.Values)
                {
                    if (string.IsNullOrEmpty(val.Component))
                        warnings.Add("Value entry missing 'component' field — skipped");
                    else if (!ids.Contains(val.Component))
                        warnings.Add("Value references unknown component: " + val.Component + " — skipped");

                    if (string.IsNullOrEmpty(val.Input))
                        warnings.Add("Value for component '" + val.Component + "' missing 'input' field — skipped");
                }
            }

            // Validate that Python/C# script components have code, and that connections
            // into them point to inputs declared in script_inputs.
            var scriptById = new Dictionary<string, GHComponentDef>();
            foreach (var comp in definition.Components)
            {
                bool isScript = (comp.Type ?? "").IndexOf("Python", StringComparison.OrdinalIgnoreCase) >= 0
                                || (comp.Type ?? "").IndexOf("Script", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isScript) continue;
                if (!string.IsNullOrEmpty(comp.Id)) scriptById[comp.Id] = comp;

                bool hasCode = !string.IsNullOrWhiteSpace(comp.Code)
                               || (comp.SpecialValues != null && comp.SpecialValues.ContainsKey("code"));
                if (!hasCode)
                    errors.Add($"Script component '{comp.Id}' has no code — it would render as an empty red component.");
            }

            // For connections targeting a script, verify the input name is declared (if metadata exists).
            if (definition.Connections != null && scriptById.Count > 0)
            {
                foreach (var conn in definition.Connections)
                {
                    if (string.IsNullOrEmpty(conn.To) || string.IsNullOrEmpty(conn.ToInput)) continue;
                    if (!scriptById.TryGetValue(conn.To, out var target)) continue;
                    if (target.ScriptInputs == null || target.ScriptInputs.Count == 0) continue; // no metadata to validate against
                    bool declared = false;
                    foreach (var inParam in target.ScriptInputs)
                    {
                        if (string.Equals(inParam.Name, conn.ToInput, StringComparison.OrdinalIgnoreCase))
                        { declared = true; break; }
                    }
                    if (!declared)
                        warnings.Add($"Connection into script '{conn.To}' targets input '{conn.ToInput}', which is not declared in script_inputs.");
                }
            }

            // Check for orphan components (no connections at all)
            var connectedIds = new HashSet<string>();
            if (definition.Connections != null)
            {
                foreach (var conn in definition.Connections)
                {
                    if (!string.IsNullOrEmpty(conn.From)) connectedIds.Add(conn.From);
                    if (!string.IsNullOrEmpty(conn.To)) connectedIds.Add(conn.To);
                }
            }
            foreach (var comp in definition.Components)
            {
                if (!string.IsNullOrEmpty(comp.Id) && !connectedIds.Contains(comp.Id))
                {
                    var typeName = comp.Type ?? "";
                    if (LegitimatelyUnconnected.Contains(typeName))
                        continue;
                    warnings.Add($"Orphan component (no connections): {comp.Id} ({comp.Type})");
                }
            }

            return new GHValidationResult(errors, warnings);
        }
    }

    public class GHValidationResult
    {
        public bool IsValid => Errors.Count == 0;
        public List<string> Errors { get; private set; }
        public List<string> Warnings { get; private set; }

        public GHValidationResult(List<string> errors, List<string> warnings)
        {
            Errors = errors ?? new List<string>();
            Warnings = warnings ?? new List<string>();
        }
    }

    /// <summary>
    /// Captures the outcome of the most recent Grasshopper solve:
    /// component / connection counts, observed solver errors and the
    /// warning count. <c>Consume()</c> atomically reads and clears the
    /// slot under a single lock.
    /// </summary>
    public class GhSolveStats
    {
        public int ComponentsCreated { get; set; }
        public int ConnectionsMade { get; set; }
        public List<string> SolverErrors { get; set; } = new List<string>();
        public int WarningCount { get; set; }
        public DateTime CapturedUtc { get; set; }

        /// <summary>
        /// The operation that produced these stats.
        /// </summary>
        public string Operation { get; set; } = "create";
        public int? InitialErrorCount { get; set; }
        public bool ValidationAvailable { get; set; } = true;

        public bool Solved => ValidationAvailable && SolverErrors.Count == 0;

        private static readonly object Slot = new object();
        private static GhSolveStats _last;

        public static void Clear()
        {
            lock (Slot) _last = null;
        }

        public static void Record(int componentsCreated, int connectionsMade,
                                  List<string> solverErrors, int warningCount,
                                  string operation = "create",
                                  int? initialErrorCount = null,
                                  bool validationAvailable = true)
        {
            lock (Slot)
            {
                _last = new GhSolveStats
                {
                    ComponentsCreated = componentsCreated,
                    ConnectionsMade = connectionsMade,
                    SolverErrors = solverErrors != null ? new List<string>(solverErrors) : new List<string>(),
                    WarningCount = warningCount,
                    CapturedUtc = DateTime.UtcNow,
                    Operation = operation,
                    InitialErrorCount = initialErrorCount,
                    ValidationAvailable = validationAvailable,
                };
            }
        }

        public static GhSolveStats Consume()
        {
            lock (Slot)
            {
                var v = _last;
                _last = null;
                return v;
            }
        }

        /// <summary>
        /// Flat JSON shape with the first five solver errors (each cut to 200 characters).
        /// </summary>
        public Newtonsoft.Json.Linq.JObject ToJson(bool refinedFromPrevious = false)
        {
            var snippet = SolverErrors.Take(5).Select(e => e != null && e.Length > 200 ? e.Substring(0, 200) : e).ToArray();
            return new Newtonsoft.Json.Linq.JObject
            {
                ["components"] = ComponentsCreated,
                ["connections"] = ConnectionsMade,
                ["solver_error_count"] = SolverErrors.Count,
                ["solver_errors"] = new Newtonsoft.Json.Linq.JArray(snippet),
                ["warning_count"] = WarningCount,
                ["solved"] = Solved,
                ["refined_from_previous"] = refinedFromPrevious,
                ["operation"] = Operation,
                ["initial_error_count"] = InitialErrorCount,
                ["validation_status"] = ValidationAvailable
                    ? "observed_runtime_messages"
                    : "unavailable_or_expired",
                ["repair_status"] = refinedFromPrevious
                    ? "attempted"
                    : "not_reported",
                ["scope"] = "latest_observed_definition",
            };
        }
    }

    /// <summary>
    /// Tracks hint effectiveness: shown vs followed vs ignored.
    /// A hint is effective if the model follows it.
    /// Persisted to ApplicationData/RhinoElnerio/hint_stats.json.
    /// </summary>
    public static class HintTracker
    {
        private static readonly string StatsPath =
            System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "RhinoElnerio", "hint_stats.json");

        private static readonly object _lock = new object();
        private static Dictionary<string, HintStats> _cache = null;

        // The last tool that had a hint shown.
        // We compare the *next* tool against the expected set of follow-ups for that hint.
        private static string _pendingHintTool = null;
        private static HashSet<string> _pendingExpectedTools = null;
        private static System.Collections.Generic.HashSet<string> _suppressedCache = null;
        private static DateTime _suppressedCacheTime = DateTime.MinValue;
        private static readonly TimeSpan _suppressedCacheTtl = TimeSpan.FromMinutes(30);

        /// <summary>Get stats for all tools.</summary>
        public static Dictionary<string, HintStats> GetAll()
        {
            lock (_lock)
            {
                if (_cache == null) _cache = LoadFromDisk();
                return new Dictionary<string, HintStats>(_cache);
            }
        }

        /// <summary>
        /// Record that a hint was shown after the given tool call.
        /// The next tool call will determine if this hint was Followed or Ignored.
        /// </summary>
        public static void RecordHintShown(string toolName, string hintText)
        {
            lock (_lock)
            {
                _pendingHintTool = toolName;
                _pendingExpectedTools = ExtractExpectedTools(toolName, hintText);
            }
        }

        /// <summary>
        /// Record that the next tool call followed (or ignored) the pending hint.
        /// Call this when you observe the *next* tool command in the conversation flow.
        /// </summary>
        public static void RecordFollowUp(string nextToolName)
        {
            lock (_lock)
            {
                if (_pendingHintTool == null) return;

                if (_cache == null) _cache = LoadFromDisk();

                if (!_cache.TryGetValue(_pendingHintTool, out var stats))
                {
                    stats = new HintStats();
                    _cache[_pendingHintTool] = stats;
                }

                stats.TotalShown++;

                // Determine if the next tool matches the expected follow-up set
                if (_pendingExpectedTools != null && _pendingExpectedTools.Contains(nextToolName))
                    stats.Followed++;
                else
                    stats.Ignored++;

                // Record actual follow-up tool for diagnostics (capped to prevent unbounded growth)
                if (!stats.ActualFollowUps.ContainsKey(nextToolName))
                {
                    if (stats.ActualFollowUps.Count >= 50)
                        stats.ActualFollowUps.Clear();
                    stats.ActualFollowUps[nextToolName] = 0;
                }
                stats.ActualFollowUps[nextToolName]++;

                WriteToDisk(_cache);
                _pendingHintTool = null;
                _pendingExpectedTools = null;
            }
        }

        /// <summary>
        /// Clear the pending hint without resolving it.
        /// </summary>
        public static void ClearPending()
        {
            lock (_lock)
            {
                _pendingHintTool = null;
                _pendingExpectedTools = null;
            }
        }

        /// <summary>Get tools with low effectiveness (model consistently ignores their hints).</summary>
        public static List<KeyValuePair<string, HintStats>> GetLowEffectiveness(
            double threshold = 0.3,
            int minShown = 5)
        {
            var all = GetAll();
            return all
                .Where(kv => kv.Value.TotalShown >= minShown && kv.Value.FollowRate < threshold)
                .OrderBy(kv => kv.Value.FollowRate)
                .ToList();
        }

        /// <summary>
        /// Get tools whose hints should be suppressed because the model consistently
        /// ignores them (low follow rate with enough samples).
        /// </summary>
        public static HashSet<string> GetSuppressedTools(double threshold = 0.2, int minShown = 50)
        {
            var all = GetAll();
            var suppressed = new HashSet<string>();
            foreach (var kv in all)
                if (kv.Value.TotalShown >= minShown && kv.Value.FollowRate < threshold)
                    suppressed.Add(kv.Key);
            return suppressed;
        }

        /// <summary>
        /// Check if a tool's hint should be suppressed (cached for 30 minutes).
        /// </summary>
        public static bool IsHintSuppressed(string toolName)
        {
            lock (_lock)
            {
                if (_suppressedCache == null || DateTime.UtcNow - _suppressedCacheTime > _suppressedCacheTtl)
                {
                    _suppressedCache = GetSuppressedTools();
                    _suppressedCacheTime = DateTime.UtcNow;
                }
                return _suppressedCache.Contains(toolName);
            }
        }

        /// <summary>
        /// Extract the set of tools that a hint expects as follow-ups.
        /// Scans the hint text for known tool names.
        /// </summary>
        private static HashSet<string> ExtractExpectedTools(string toolName, string hintText)
        {
            var expected = new HashSet<string>();
            if (string.IsNullOrEmpty(hintText)) return expected;

            // Scan for known tool name patterns in hint text
            string lower = hintText.ToLowerInvariant();
            string[] allToolPatterns = new[]
            {
                "get_object_info", "get_scene_info", "get_brep_topology", "get_bounding_box",
                "cap_planar_holes", "fillet_edges", "chamfer_edges", "boolean_union",
                "boolean_difference", "boolean_intersection", "shell", "capture_viewport_image",
                "run_grasshopper_definition", "bake_grasshopper_objects", "get_gh_definition_state",
                "list_available_gh_components", "connect_gh_components", "add_gh_components",
                "execute_python", "execute_csharp", "lookup_rhinocommon_docs", "lookup_rhinoscriptsyntax_docs"
            };
            foreach (var pattern in allToolPatterns)
                if (lower.Contains(pattern.Replace("_", "_"))) expected.Add(pattern);

            return expected;
        }

        private static Dictionary<string, HintStats> LoadFromDisk()
        {
            try
            {
                if (System.IO.File.Exists(StatsPath))
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, HintStats>>(
                        System.IO.File.ReadAllText(StatsPath)) ?? new Dictionary<string, HintStats>();
            }
            catch (Exception) { /* corrupt file — start fresh */ }
            return new Dictionary<string, HintStats>();
        }

        private static void WriteToDisk(Dictionary<string, HintStats> stats)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StatsPath));
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(stats, Newtonsoft.Json.Formatting.Indented);
                var tmpPath = StatsPath + ".tmp";
                System.IO.File.WriteAllText(tmpPath, json);
                if (System.IO.File.Exists(StatsPath))
                    System.IO.File.Replace(tmpPath, StatsPath, null);
                else
                    System.IO.File.Move(tmpPath, StatsPath);
            }
            catch (Exception) { /* persist failure shouldn't crash Rhino */ }
        }
    }

    public class HintStats
    {
        /// <summary>How many times this tool's hint was shown to the model.</summary>
        [Newtonsoft.Json.JsonProperty("total_shown")]
        public int TotalShown { get; set; } = 0;

        /// <summary>Times the model called a tool listed in the hint's expected follow-ups.</summary>
        [Newtonsoft.Json.JsonProperty("followed")]
        public int Followed { get; set; } = 0;

        /// <summary>Times the model called a different tool than expected.</summary>
        [Newtonsoft.Json.JsonProperty("ignored")]
        public int Ignored { get; set; } = 0;

        [Newtonsoft.Json.JsonIgnore]
        public double FollowRate =>
            TotalShown > 0 ? (double)Followed / TotalShown : 0;

        /// <summary>Breakdown: actual tool called after the hint (for diagnostics).</summary>
        [Newtonsoft.Json.JsonProperty("actual_follow_ups")]
        public Dictionary<string, int> ActualFollowUps { get; set; } = new Dictionary<string, int>();
    }
}
