using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;

namespace RhinoElnerio
{
    public static partial class CommandHandler
    {
        // ── Chat-panel hooks for the Grasshopper preview ──────────────────────
        private static Action<string> _statusBarHook;
        private static Action<bool, System.Text.Json.JsonElement?> _acceptHook;

        /// <summary>Callback that shows a status line in the chat panel.</summary>
        public static void SetStatusBarHook(Action<string> hook) => _statusBarHook = hook;

        /// <summary>Callback told whether the user approved a preview, with their changes if any.</summary>
        public static void SetAcceptHook(Action<bool, System.Text.Json.JsonElement?> hook) => _acceptHook = hook;

        // ── Room label (create_room) ──────────────────────────────────────────
        // A text dot stays readable at any zoom and in any unit system.
        private static Guid AddRoomLabel(Point3d location, string name, string section)
        {
            var text = string.IsNullOrEmpty(section) ? name : name + "\n" + section;
            return Doc.Objects.AddTextDot(new TextDot(text, location));
        }

        // ── Building codes (analyze_building_code) ────────────────────────────
        // Same reference data as lookup_building_code, seen per section:
        // keywords.<section> lists the rule names, requirements holds the sections.
        private static JObject LoadBuildingCodes()
        {
            EnsureBuildingCodesLoaded();
            var categories = _buildingCodes["categories"] as JObject ?? new JObject();
            var keywords = new JObject();
            foreach (var category in categories.Properties())
            {
                var rules = (category.Value["standards"] as JObject)?.Properties()
                    .SelectMany(s => (s.Value as JObject)?.Properties().Select(r => r.Name) ?? Enumerable.Empty<string>())
                    .Distinct()
                    .ToArray() ?? new string[0];
                keywords[category.Name] = new JArray(rules);
            }
            return new JObject { ["keywords"] = keywords, ["requirements"] = categories };
        }

        // ── Material palettes (configure_ap_interior_set) ─────────────────────
        private static readonly Dictionary<string, object> MaterialPalettes = new Dictionary<string, object>
        {
            ["warm_minimalist"] = new
            {
                name = "warm_minimalist",
                walls = new { material = "plaster", color = new[] { 240, 234, 224 } },
                floor = new { material = "oak", color = new[] { 196, 160, 118 } },
                accent = new { material = "linen", color = new[] { 214, 196, 170 } },
                metal = new { material = "brushed_brass", color = new[] { 181, 150, 90 } }
            },
            ["cool_modern"] = new
            {
                name = "cool_modern",
                walls = new { material = "paint", color = new[] { 232, 236, 240 } },
                floor = new { material = "concrete", color = new[] { 160, 164, 168 } },
                accent = new { material = "glass", color = new[] { 190, 210, 220 } },
                metal = new { material = "stainless_steel", color = new[] { 200, 202, 205 } }
            },
            ["natural"] = new
            {
                name = "natural",
                walls = new { material = "lime_wash", color = new[] { 228, 222, 205 } },
                floor = new { material = "stone", color = new[] { 170, 160, 140 } },
                accent = new { material = "rattan", color = new[] { 190, 150, 100 } },
                metal = new { material = "blackened_steel", color = new[] { 60, 60, 60 } }
            },
        };

        /// <summary>Palette name → its materials; an unknown name falls back to warm_minimalist.</summary>
        private static object GetMaterialPalette(string palette)
        {
            return palette != null && MaterialPalettes.TryGetValue(palette, out var found)
                ? found
                : MaterialPalettes["warm_minimalist"];
        }
    }
}
