using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rhino;
using RhinoElnerio.UI;

namespace RhinoElnerio
{
    /// <summary>
    /// At start-up, checks in the background whether the AI apps the user connected to Rhino (Claude Desktop,
    /// Codex) still point at this install and its tools, and says so on the command line when one needs
    /// reconfiguring. Apps that were never connected are not mentioned. Never throws and never blocks.
    /// </summary>
    internal static class UpdateChecker
    {
        public static void CheckOnStartup()
        {
            try
            {
                Task.Run(() =>
                {
                    try
                    {
                        var notes = new List<string>();
                        Add(notes, "Claude Desktop", "Configure Claude Desktop", SettingsDialog.GetClaudeDesktopStaleReasons);
                        Add(notes, "Codex", "Configure ChatGPT / Codex", SettingsDialog.GetCodexStaleReasons);
                        if (notes.Count == 0) return;
                        RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            foreach (var note in notes) RhinoApp.WriteLine(note);
                        }));
                    }
                    catch { }
                });
            }
            catch { }
        }

        private static void Add(List<string> notes, string app, string button, Func<List<string>> staleReasons)
        {
            var reasons = (staleReasons() ?? new List<string>())
                .Where(r => !string.IsNullOrWhiteSpace(r) && !string.Equals(r, "not configured", StringComparison.OrdinalIgnoreCase))
                .Distinct()
                .ToList();
            if (reasons.Count == 0) return;
            notes.Add($"[Rhino Elnerio] {app}'s connection to Rhino needs updating ({string.Join("; ", reasons)}). " +
                      $"Open Settings from the Elnerio panel and click '{button}'.");
        }
    }
}
