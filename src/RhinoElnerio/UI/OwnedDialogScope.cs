using System;
using Eto.Forms;
using Rhino.UI;

namespace RhinoElnerio.UI;

/// <summary>
/// Parents a dialog to a useful owner window and brings it to the front
/// when it is shown. Counts how many such scopes are currently open.
/// </summary>
internal sealed class OwnedDialogScope : IDisposable
{
    private static int _depth;

    private readonly Window _dialog;
    private bool _disposed;

    internal static bool IsActive => _depth > 0;

    internal OwnedDialogScope(Window dialog, Control owner)
    {
        _dialog = dialog;
        dialog.Owner = owner as Window ?? owner?.ParentWindow ?? RhinoEtoApp.MainWindow;
        dialog.Shown += OnShown;
        _depth++;
    }

    private void OnShown(object sender, EventArgs args)
    {
        try
        {
            _dialog.Topmost = true;
            _dialog.Focus();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _dialog.Shown -= OnShown;
        _depth--;
    }
}
