// Stand-in for Eto.Forms keyboard, mouse and menu types: only the members Rhino Elnerio calls.
using System;
using System.Collections.ObjectModel;
using Eto.Drawing;

namespace Eto.Forms
{
    [Flags]
    public enum Keys
    {
        None = 0,
        A = 1, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Enter = 0x100, Escape, Tab, Space, Backspace, Delete, Insert, Home, End, PageUp, PageDown, Up, Down, Left, Right,
        Shift = 0x1000, Control = 0x2000, Alt = 0x4000, Application = 0x8000,
        ModifierMask = Shift | Control | Alt | Application,
    }

    public enum KeyEventType { KeyDown, KeyUp }

    public class KeyEventArgs : EventArgs
    {
        public KeyEventArgs(Keys keyData, KeyEventType keyEventType, char? keyChar = null)
        {
            KeyData = keyData;
            KeyEventType = keyEventType;
            KeyChar = keyChar;
        }

        public Keys KeyData { get; }
        public Keys Key => KeyData & ~Keys.ModifierMask;
        public Keys Modifiers => KeyData & Keys.ModifierMask;
        public bool Shift => (KeyData & Keys.Shift) != 0;
        public bool Control => (KeyData & Keys.Control) != 0;
        public char? KeyChar { get; }
        public KeyEventType KeyEventType { get; }
        public bool Handled { get; set; }
    }

    [Flags]
    public enum MouseButtons { None = 0, Primary = 1, Alternate = 2, Middle = 4 }

    public class MouseEventArgs : EventArgs
    {
        public MouseEventArgs(MouseButtons buttons, Keys modifiers, PointF location)
        {
            Buttons = buttons;
            Modifiers = modifiers;
            Location = location;
        }

        public MouseButtons Buttons { get; }
        public Keys Modifiers { get; }
        public PointF Location { get; }
        public bool Handled { get; set; }
    }

    public abstract class MenuItem : Widget
    {
        public string Text { get; set; }
        public bool Enabled { get; set; } = true;
        public event EventHandler<EventArgs> Click;
        public void PerformClick() { if (Enabled) Click?.Invoke(this, EventArgs.Empty); }
    }

    public class ButtonMenuItem : MenuItem
    {
        public ButtonMenuItem() { }
        public ButtonMenuItem(EventHandler<EventArgs> click) { Click += click; }
        public Collection<MenuItem> Items { get; } = new Collection<MenuItem>();
    }

    public class SeparatorMenuItem : MenuItem { }

    /// <summary>Showing the menu lists it among the open windows, so its items can be clicked.</summary>
    public class ContextMenu : Widget
    {
        public Collection<MenuItem> Items { get; } = new Collection<MenuItem>();
        public ContextMenu() { }
        public ContextMenu(params MenuItem[] items) { foreach (var i in items) Items.Add(i); }

        /// <summary>
        /// relativeTo is ignored and nothing pops up, unlike Eto, which shows the menu beside the
        /// control; showing again first drops the earlier entry, so repeated calls leave a single
        /// listing.
        /// </summary>
        public void Show(Control relativeTo = null)
        {
            Application.RemoveOpen(this);
            Application.AddOpen(new OpenWindow("Menu", this, () => Application.RemoveOpen(this)));
        }

        /// <summary>
        /// location is ignored, where Eto opens the menu at that point.
        /// </summary>
        public void Show(Control relativeTo, PointF location) => Show(relativeTo);
    }
}
