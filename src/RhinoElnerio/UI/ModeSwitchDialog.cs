/*
 * A confirmation dialog shown before switching view mode; it puts the given reasons into its
 * message. Ask builds it, sets its owner through OwnedDialogScope and shows it modally. Ask
 * returns true only when Switch mode is clicked, and both the scope and the dialog are disposed
 * when Ask returns.
 */
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace RhinoElnerio.UI;

internal sealed class ModeSwitchDialog : Dialog<bool>
{
    private ModeSwitchDialog(
        string targetLabel,
        IList<string> reasons)
    {
        Title = "Switch to " + targetLabel + "?";
        Resizable = false;
        Padding = new Padding(14);
        MinimumSize = new Size(300, 0);
        // Closing with the window's own button leaves this false, which means stay.
        Result = false;

        var stay = new Button { Text = "Stay here" };
        var switchMode = new Button { Text = "Switch mode" };
        stay.Click += (s, e) => Close(false);
        switchMode.Click += (s, e) => Close(true);
        // Stay here is both default and abort button and also receives focus on show, so Enter or
        // Escape keep the current mode.
        DefaultButton = stay;
        AbortButton = stay;

        var text = "You have " + JoinReasons(reasons)
            + ". Drafts, attachments, conversations and selections stay saved for when you return. "
            + "Switching the view does not stop MCP or Watch.";
        Content = new TableLayout
        {
            Spacing = new Size(8, 12),
            Rows =
            {
                new TableRow(new Label { Text = text, Wrap = WrapMode.Word, Width = 300 }),
                new TableRow(new TableLayout
                {
                    Spacing = new Size(8, 0),
                    Rows =
                    {
                        new TableRow(null, stay, switchMode)
                    }
                })
            }
        };
        Shown += (s, e) => stay.Focus();
    }

    private static string JoinReasons(IList<string> reasons)
    {
        // Null or empty reasons give "You have work in progress."; the list ["an unsent draft", "2
        // attachments"] gives "You have an unsent draft, 2 attachments."
        if (reasons == null || reasons.Count == 0)
            return "work in progress";
        return string.Join(", ", reasons);
    }

    internal static bool Ask(
        Control owner,
        string targetLabel,
        IList<string> reasons)
    {
        using var dialog = new ModeSwitchDialog(targetLabel, reasons);
        using var ownership = new OwnedDialogScope(dialog, owner);
        // ShowModal returns the bool passed to Close, or the preset false.
        return dialog.ShowModal(dialog.Owner);
    }
}
