// Stand-in for Eto.Forms windows: Form, Dialog, Dialog<T>. Opening one lists it among the host's
// open windows (Application.OpenWindows); a modal dialog runs the host's loop until it closes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Eto.Drawing;

namespace Eto.Forms
{
    public enum WindowState { Normal, Maximized, Minimized }
    public enum WindowStyle { Default, None, Utility }
    public enum DialogResult { None, Ok, Cancel, Yes, No, Abort, Ignore, Retry }

    public abstract class Window : Panel
    {
        public string Title { get; set; }
        public Window Owner { get; set; }
        public Point Location { get; set; }
        public bool Resizable { get; set; } = true;
        public bool Topmost { get; set; }
        public WindowState WindowState { get; set; }
        public WindowStyle WindowStyle { get; set; }
        public bool IsOpen { get; private set; }

        public event EventHandler<EventArgs> Closed;
        public event EventHandler<CancelEventArgs> Closing;

        /// <summary>Lists the window as open and raises Shown on its tree.</summary>
        protected void Open()
        {
            if (IsOpen) return;
            IsOpen = true;
            Application.AddOpen(new OpenWindow(Title ?? GetType().Name, this, Close));
            RaiseShownTree();
        }

        public virtual void Close()
        {
            if (!IsOpen) return;
            var e = new CancelEventArgs();
            Closing?.Invoke(this, e);
            if (e.Cancel) return;
            IsOpen = false;
            Application.RemoveOpen(this);
            Closed?.Invoke(this, EventArgs.Empty);
        }

    }

    public class Form : Window
    {
        public void Show() => Open();
    }

    public class Dialog : Window
    {
        public Button DefaultButton { get; set; }
        public Button AbortButton { get; set; }

        public void ShowModal() => ShowModal(null);
        public void ShowModal(Control owner)
        {
            Open();
            Application.RunModal(() => !IsOpen);
            if (IsOpen) base.Close();
        }
    }

    public class Dialog<T> : Dialog
    {
        public T Result { get; set; }

        public new T ShowModal() => ShowModal(null);
        public new T ShowModal(Control owner)
        {
            base.ShowModal(owner);
            return Result;
        }

        public void Close(T result)
        {
            Result = result;
            Close();
        }
    }

    /// <summary>One screen of 1920x1080 at the origin.</summary>
    public class Screen : Widget
    {
        public static Screen PrimaryScreen { get; } = new Screen();
        public static Screen[] Screens => new[] { PrimaryScreen };
        public RectangleF WorkingArea => new RectangleF(0, 0, 1920, 1040);
    }

    /// <summary>A folder picker: with nothing drawn there is nothing to pick, so it answers Cancel.</summary>
    public class SelectFolderDialog : Widget
    {
        public string Title { get; set; }
        public string Directory { get; set; }

        public DialogResult ShowDialog(Control parent)
        {
            Console.WriteLine($"[Eto] {Title ?? "Select folder"}: no folder picker here -> Cancel");
            return DialogResult.Cancel;
        }
    }

    /// <summary>An entry in the host's list of open panels, forms and dialogs.</summary>
    public sealed class OpenWindow
    {
        public string Title { get; }
        /// <summary>The panel, window (a Control) or ContextMenu.</summary>
        public object Root { get; }
        public Action Close { get; }
        public OpenWindow(string title, object root, Action close) { Title = title; Root = root; Close = close; }
    }
}
