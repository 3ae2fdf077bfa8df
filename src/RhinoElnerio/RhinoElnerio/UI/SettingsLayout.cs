/*
 * Shrinks the settings controls to fit the visible width of a scroll view. Fit walks every control
 * under the content through Descendants and applies width caps through Limit. Limit also sets
 * native maximum-width properties by reflection when the platform widget has them.
 */
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace RhinoElnerio.UI
{
    internal static class SettingsLayout
    {
        internal static void Fit(Scrollable scroll)
        {
            // Leaves a 32-pixel margin with a floor of 240. A 500-wide client gives 468, so
            // drop-downs get 260 and text boxes 280; a 200-wide client gives 240, and text boxes
            // get 200.
            var availableWidth = Math.Max(240, scroll.ClientSize.Width - 32);
            foreach (var control in Descendants(scroll.Content))
            {
                // Labels that already wrap or are longer than 45 characters are forced to
                // word-wrap at the full width; shorter single-line labels keep their size.
                if (control is Label label && (label.Wrap == WrapMode.Word || label.Text?.Length > 45))
                {
                    label.Wrap = WrapMode.Word;
                    Limit(label, availableWidth);
                }
                else if (control is DropDown drop)
                {
                    Limit(drop, Math.Min(260, availableWidth));
                    // Sets DropDownWidth only if the native widget has that property; any
                    // reflection failure is ignored.
                    try { drop.ControlObject?.GetType().GetProperty("DropDownWidth")?.SetValue(drop.ControlObject, Math.Min(300, availableWidth)); }
                    catch { }
                }
                else if (control is TextBox || control is PasswordBox)
                    Limit(control, Math.Min(280, availableWidth - 40));
            }
        }

        /// <summary>
        /// Depth-first, yielding the root before each child's subtree in VisualControls order.
        /// </summary>
        internal static IEnumerable<Control> Descendants(Control root)
        {
            yield return root;
            foreach (var child in root.VisualControls)
                foreach (var nested in Descendants(child))
                    yield return nested;
        }

        /// <summary>
        /// Sets the Eto width, then caps the native widget through MaxWidth (a double) and
        /// MaximumSize, whichever exist. A height of 0 in MaximumSize leaves height unbounded in
        /// Windows Forms. Failures are swallowed, keeping only the Eto width.
        /// </summary>
        private static void Limit(Control control, int width)
        {
            control.Width = width;
            var widget = control.ControlObject;
            if (widget == null) return;
            try
            {
                var maxWidth = widget.GetType().GetProperty("MaxWidth");
                if (maxWidth != null) maxWidth.SetValue(widget, (double)width);
                var maximumSize = widget.GetType().GetProperty("MaximumSize");
                if (maximumSize != null) maximumSize.SetValue(widget, new System.Drawing.Size(width, 0));
            }
            catch { }
        }
    }
}
