/*
 * Shows a dialog that offers to run a setup routine, runs it on a background thread once the user
 * accepts, and shows the stage, elapsed time and cancellation while it works. The static _active
 * field allows one dialog at a time: a second call only brings the open one forward. The prepare
 * callback receives a report action that posts messages to the UI thread, and it receives a
 * cancellation token. Whether it ends, fails or is cancelled, a close is posted back to the UI
 * thread. After the dialog closes, Run restores the owner's enabled state, rethrows any failure
 * wrapped in InvalidOperationException, and returns true only when the work completed without a
 * cancellation request.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace RhinoElnerio.UI;

internal static class DesktopSetupProgress
{
    /// <summary>
    /// Set just before the dialog is shown and cleared when the show call returns, so non-null
    /// means a Run call is still on screen.
    /// </summary>
    private static Dialog _active;

    /// <summary>
    /// The optional show callback replaces ShowSemiModal and receives the dialog and its resolved
    /// owner.
    /// </summary>
    internal static bool Run(
        Control owner,
        Action<Action<string>, CancellationToken> prepare,
        Action<Dialog, Window> show = null)
    {
        // A repeated call does not run prepare; it raises the existing dialog and returns false.
        if (_active is not null)
        {
            _active.Topmost = true;
            _active.Focus();
            return false;
        }

        var stage = new Label { Width = 384, Height = 60, Wrap = WrapMode.Word, Text = "Set up the Rhino tools for your AI app?" };
        var elapsed = new Label { Text = "Setup has not started.", Height = 24 };
        var hint = new Label
        {
            Width = 384,
            Height = 64,
            Wrap = WrapMode.Word,
            Text = "This installs Elnerio's Python tools and may download dependencies. It can take several minutes. "
                + "Choose Set up to continue, or Cancel to leave without installing."
        };
        var stack = new DynamicLayout { Spacing = new Size(0, 10) };
        stack.AddRow(stage);
        var progressBar = new ProgressBar { Indeterminate = false, Height = 18 };
        stack.AddRow(progressBar);
        stack.AddRow(elapsed);
        stack.AddRow(hint);
        var watch = new Stopwatch();
        // Captured before anything disables the owner so the finally block can put back the
        // original state.
        var ownerWasEnabled = owner?.Enabled ?? false;
        var started = false;
        var completed = false;
        // Becomes false once the show call returns, and callbacks queued with AsyncInvoke check it
        // so that late ones do nothing.
        var alive = true;
        Exception failure = null;
        // These using declarations dispose the token source, timer and dialog when Run returns,
        // after the finally block below.
        using var cancellation = new CancellationTokenSource();
        using var timer = new UITimer { Interval = 1.0 };
        using var dialog = new Dialog
        {
            Title = "Set up Rhino connection",
            Resizable = true,
            Padding = new Padding(18),
            MinimumSize = new Size(440, 300),
            ClientSize = new Size(440, 300),
            Content = new Scrollable { Border = BorderType.None, Content = stack }
        };
        using (new OwnedDialogScope(dialog, owner))
        {
            var start = new Button { Text = "Set up" };
            var cancel = new Button { Text = "Cancel" };
            // Cancel is both default and abort button, so Enter or Escape take the same close path
            // and never start setup.
            dialog.DefaultButton = cancel;
            dialog.AbortButton = cancel;
            stack.AddRow(new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Items = { start, cancel }
            });
            // Cancelling the token only asks the setup work to stop; the
            // dialog stays open until the background work reports back.
            Action requestCancel = () =>
            {
                // Repeated requests return early so the labels and button change only once.
                if (cancellation.IsCancellationRequested)
                    return;
                cancellation.Cancel();
                cancel.Enabled = false;
                stage.Text = "Cancelling setup...";
                hint.Text = "Stopping the installer and its downloads. You can retry setup later.";
            };
            // The click only closes; the Closing handler decides whether closing becomes a
            // cancellation.
            cancel.Click += (sender, args) => dialog.Close();
            dialog.Closing += (sender, args) =>
            {
                // While setup is running, every close attempt is refused and turned into a cancel
                // request; the close posted after the work ends has completed set first, so it
                // goes through. Before Set up is clicked, closing simply dismisses.
                if (started && !completed)
                {
                    args.Cancel = true;
                    requestCancel();
                }
            };
            timer.Elapsed += (sender, args) =>
            {
                // For example, 125 elapsed seconds show as "Elapsed: 2:05".
                elapsed.Text = "Elapsed: " + watch.Elapsed.ToString(@"m\:ss");
            };
            dialog.Shown += (sender, args) =>
            {
                // The owner is disabled as soon as the dialog appears, not only when setup starts.
                if (owner is not null)
                    owner.Enabled = false;
            };
            start.Click += async (_, _) =>
            {
                // Guard a possible second click: two prepare() calls racing
                // on the same install would be worse than an ignored one.
                if (started)
                    return;
                started = true;
                start.Enabled = false;
                start.Text = "Preparing...";
                dialog.Title = "Preparing Rhino connection";
                stage.Text = "Checking the bundled installer and existing setup...";
                hint.Text = "You can continue working in Rhino. Cancel or close this window to stop setup.";
                progressBar.Indeterminate = true;
                // Each message is applied on the UI thread, and only while the
                // dialog is still open and not cancelled.
                Action<string> report = message =>
                {
                    // prepare runs on a thread-pool thread, so label updates are posted to the UI
                    // thread.
                    Application.Instance.AsyncInvoke(() =>
                    {
                        if (alive && !completed && !cancellation.IsCancellationRequested)
                            stage.Text = message;
                    });
                };
                try
                {
                    if (owner is not null)
                        owner.Enabled = false;
                    watch.Start();
                    timer.Start();
                    await Task.Run(() => prepare(report, cancellation.Token));
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    // A cancellation exception is treated as a normal stop only when this dialog
                    // requested it; any other exception, including a cancellation not requested
                    // here, is kept and rethrown once the dialog has closed.
                    failure = exception;
                }
                finally
                {
                    // completed is set before Close so that the Closing handler lets this close
                    // through, and alive is checked first because Run may have already returned.
                    Application.Instance.AsyncInvoke(() =>
                    {
                        if (!alive)
                            return;
                        completed = true;
                        timer.Stop();
                        dialog.Close();
                    });
                }
            };
            _active = dialog;
            try
            {
                // The finally block runs when the show call returns.
                if (show is not null)
                    show(dialog, dialog.Owner);
                else
                    dialog.ShowSemiModal(RhinoDoc.ActiveDoc, dialog.Owner);
            }
            finally
            {
                // alive is cleared first so that any report or close still queued becomes a no-op.
                alive = false;
                _active = null;
                timer.Stop();
                try
                {
                    if (owner is not null)
                        owner.Enabled = ownerWasEnabled;
                }
                catch
                {
                    // The owner already left the GUI tree.
                }
            }
            // The original exception stays available as the inner exception, and its message is
            // reused.
            if (failure is not null)
                throw new InvalidOperationException(failure.Message, failure);
            // Closing before Set up gives false, and so does a cancelled run, even though
            // completed was set when its work stopped.
            return completed && !cancellation.IsCancellationRequested;
        }
    }
}
