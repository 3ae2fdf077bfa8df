/*
 * Saves the settings window's top-left corner as a small JSON file in the user's application data
 * folder and restores it later. Save writes x and y, and Restore reads them back and moves the
 * window so it stays fully inside one screen's working area. Both take an optional alternate file
 * path and swallow every error.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.UI
{
    internal static class SettingsWindowPosition
    {
        private static string StatePath => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RhinoElnerio",
            "settings-window.json");

        internal static void Restore(Form window, string statePath = null)
        {
            try
            {
                var path = statePath ?? StatePath;
                if (!System.IO.File.Exists(path))
                    return;
                var saved = JObject.Parse(System.IO.File.ReadAllText(path));
                // A missing or non-numeric key throws, and the catch leaves the window where it
                // is.
                int x = (int)saved["x"], y = (int)saved["y"];
                // FirstOrDefault yields an empty rectangle when no working area contains the saved
                // point, and the primary screen is used instead.
                var screen = Screen.Screens.Select(s => s.WorkingArea)
                    .FirstOrDefault(a => x >= a.Left && x < a.Right && y >= a.Top && y < a.Bottom);
                if (screen.Width <= 0)
                    screen = Screen.PrimaryScreen.WorkingArea;
                // Clamps the corner so the whole window fits. With a working area 0 to 1920 wide
                // and a 400-wide window, a saved x of 1900 becomes 1520 and a negative x becomes
                // 0.
                window.Location = new Point(
                    (int)Math.Max(screen.Left, Math.Min(x, screen.Right - window.Width)),
                    (int)Math.Max(screen.Top, Math.Min(y, screen.Bottom - window.Height)));
            }
            catch { }
        }

        internal static void Save(Form window, string statePath = null)
        {
            try
            {
                var path = statePath ?? StatePath;
                // Creates the RhinoElnerio folder on the first save and leaves an existing folder
                // as it is.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                var p = window.Location;
                // Writes the coordinates as plain integers under the x and y keys that Restore
                // reads.
                System.IO.File.WriteAllText(path, "{\"x\":" + p.X + ",\"y\":" + p.Y + "}");
            }
            catch { }
        }
    }
}
