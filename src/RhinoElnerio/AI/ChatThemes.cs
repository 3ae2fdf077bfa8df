/*
 * Resolves stored chat theme names onto one fixed, ordered cycle of 13 keys with matching display
 * labels, and maps a key to its colour array. Normalize folds the legacy sage names, casing
 * differences and unknown names into a key from Keys. At turns a cycle position back into a key.
 * IsLight and Palette then work from that key; Palette normalizes its input itself.
 */
using System;

namespace RhinoElnerio.AI
{
    /// <summary>The dark/light surface cycle the chat toolbar toggles through.</summary>
    internal static class ChatThemes
    {
        /// <summary>
        /// Order matters: At indexes this array, and Labels must stay the same length and order so
        /// that Labels[i] names Keys[i].
        /// </summary>
        internal static readonly string[] Keys = {
            "dark", "zinc", "light", "forest", "plum", "paper", "midnight", "concrete", "limestone", "clay", "patina", "blue", "blue-dark",
        };

        /// <summary>
        /// Parallel to Keys, entry for entry; adding a theme means adding to both arrays at the
        /// same index.
        /// </summary>
        internal static readonly string[] Labels = {
            "Navy (default)", "Zinc (classic)", "Light", "Forest / Mint", "Plum / Lilac", "Paper / Rust", "Midnight / Ice",
            "Concrete / Cobalt", "Limestone / Ochre", "Terracotta / Clay", "Bronze / Patina", "Blue / Cream", "Blue / Midnight",
        };

        /// <summary>Legacy sage theme names migrate to blue.</summary>
        internal static string Normalize(string key)
        {
            // The sage names are checked before the Keys loop because they are not in Keys and
            // would otherwise fall through to "dark".
            if (string.Equals(key, "sage", StringComparison.OrdinalIgnoreCase)) return "blue";
            if (string.Equals(key, "sage-dark", StringComparison.OrdinalIgnoreCase)) return "blue-dark";
            // Returns the casing from Keys, so "Forest" comes back as "forest". A null key matches
            // nothing and ends at "dark".
            foreach (var known in Keys)
                if (string.Equals(known, key, StringComparison.OrdinalIgnoreCase)) return known;
            return "dark"; // unknown themes start over from the canonical cycle
        }

        /// <summary>
        /// Any index outside 0..12 falls back to "dark"; for example At(13) or At(-1) both return
        /// "dark".
        /// </summary>
        internal static string At(int index) => index >= 0 && index < Keys.Length ? Keys[index] : "dark";

        /// <summary>
        /// Compares ordinally and case-sensitively, so pass a normalized key: "Light" returns
        /// false. Every key not listed here, including "zinc" and the fallback "dark", counts as
        /// dark.
        /// </summary>
        internal static bool IsLight(string key) =>
            key == "light" || key == "paper" || key == "concrete" || key == "limestone" || key == "blue";

        /// <summary>Nine surface, text and accent colours fed to ChatWebView.SetTheme; null keeps the baked default.</summary>
        internal static string[] Palette(string key) => Normalize(key) switch
        {
            "dark" => null, // the baked default

            "plum" => new[] { "#1b1424", "#2a2035", "#211a2c", "#f4edf9", "#c0aecf", "#d6b4fa", "#d6b4fa", "#211a2c", "#8b759d" },
            "forest" => new[] { "#0c1916", "#152923", "#10221d", "#e9f5ee", "#a7c6b7", "#8fe0bb", "#8fe0bb", "#10221d", "#618b78" },
            "paper" => new[] { "#f5f0e7", "#fffcf5", "#ece4d7", "#302c28", "#645a50", "#943e27", "#943e27", "#fffcf5", "#8f7b68" },
            "midnight" => new[] { "#070b10", "#101923", "#0b131c", "#f3f8ff", "#b5c8dc", "#9edcff", "#9edcff", "#0b131c", "#7294b3" },
            "concrete" => new[] { "#e9eced", "#f7f9f9", "#dde2e4", "#263034", "#536168", "#234f98", "#234f98", "#f7f9f9", "#728088" },
            "limestone" => new[] { "#f1ebdf", "#fffaf0", "#e6ddce", "#342f27", "#64594b", "#79551d", "#79551d", "#fffaf0", "#897862" },
            "clay" => new[] { "#241916", "#32231e", "#2b1d19", "#f8ede4", "#d4b7a7", "#f0ac8b", "#f0ac8b", "#241916", "#a1806d" },
            "patina" => new[] { "#171f1f", "#23302e", "#1d2827", "#edf4ed", "#b6c9c0", "#8dd7ce", "#8dd7ce", "#171f1f", "#7d9d92" },
            "blue" => new[] { "#f4f2ec", "#faf9f5", "#e4e8ec", "#17262e", "#58606a", "#285a91", "#285a91", "#faf9f5", "#6c7580" },
            "blue-dark" => new[] { "#142033", "#1d2630", "#18202a", "#e9eef4", "#b9c1cb", "#acd3ff", "#acd3ff", "#142033", "#717d8b" },
            _ => null,
        };
    }
}
