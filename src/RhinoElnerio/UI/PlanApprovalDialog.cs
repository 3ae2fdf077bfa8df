/*
 * A modal dialog that shows the plan text read-only and returns a Decision: Approve, Modify with
 * the typed changes, or Cancel. Each button ends through Finish, which closes with a new Decision
 * carrying the trimmed text from the changes box. Ask sets the owner through OwnedDialogScope,
 * shows the dialog modally and disposes both afterwards. Closing the window without a button
 * yields the preset Cancel. Ask also maps a null result to Cancel, so callers always get a
 * Decision.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace RhinoElnerio.UI;

/// <summary>
/// Modal sheet that shows a plan and lets the user approve it, send
/// changes, or cancel the request.
/// </summary>
internal sealed class PlanApprovalDialog : Dialog<PlanApprovalDialog.Decision>
{
    internal enum Choice { Cancel, Approve, Modify }

    internal sealed class Decision
    {
        public Choice Choice { get; set; }
        /// <summary>
        /// Set for every choice, not only Modify, and trimmed; it is empty when the box is blank.
        /// </summary>
        public string Changes { get; set; }
    }

    private readonly TextArea _changes;
    private readonly Label _hint;

    private PlanApprovalDialog(string planText)
    {
        Title = "Elnerio: review the plan";
        Resizable = true;
        MinimumSize = new Size(360, 320);
        ClientSize = new Size(460, 420);
        Padding = new Padding(12);
        // Preset so that closing through the window frame counts as cancelling the request.
        Result = new Decision { Choice = Choice.Cancel };

        var body = new TextArea { Text = planText ?? "", ReadOnly = true, Wrap = true };
        _changes = new TextArea { Wrap = true, Height = 64 };
        _hint = new Label { Text = "", TextColor = Colors.IndianRed, Wrap = WrapMode.Word };

        var approve = new Button { Text = "Approve" };
        approve.Click += (_, _) => Finish(Choice.Approve);
        var modify = new Button { Text = "Send changes" };
        modify.Click += (_, _) =>
        {
            // Send changes refuses blank or whitespace-only text: it shows the hint, focuses the
            // box and keeps the dialog open.
            if (string.IsNullOrWhiteSpace(_changes.Text))
            {
                _hint.Text = "Describe what to change, or choose Approve.";
                _changes.Focus();
                return;
            }
            Finish(Choice.Modify);
        };
        var cancel = new Button { Text = "Cancel request" };
        cancel.Click += (_, _) => Finish(Choice.Cancel);
        // Approve is the default button and Cancel request the abort button.
        DefaultButton = approve;
        AbortButton = cancel;

        Content = new TableLayout
        {
            Spacing = new Size(6, 6),
            Rows =
            {
                new TableRow(new Label
                {
                    Text = "Waiting for your approval. Elnerio continues only after you choose.",
                    Wrap = WrapMode.Word
                }),
                new TableRow(body) { ScaleHeight = true },
                new TableRow(new Label { Text = "Changes (optional)" }),
                new TableRow(_changes),
                new TableRow(_hint),
                new TableRow(new TableLayout
                {
                    Spacing = new Size(6, 0),
                    Rows =
                    {
                        new TableRow(approve, modify, null, cancel)
                    }
                })
            }
        };
    }

    private void Finish(Choice choice)
    {
        // A null text becomes empty, and "  taller walls \n" becomes "taller walls".
        Close(new Decision
        {
            Choice = choice,
            Changes = (_changes.Text ?? "").Trim()
        });
    }

    internal static Decision Ask(Control owner, string planText)
    {
        using var dialog = new PlanApprovalDialog(planText);
        using var ownership = new OwnedDialogScope(dialog, owner);
        // A null modal result is treated as a cancelled request.
        return dialog.ShowModal(dialog.Owner) ?? new Decision { Choice = Choice.Cancel };
    }
}
