// Stand-in for Eto.Forms: only the members Rhino Elnerio calls.
// Controls and layouts keep their state and raise their events; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;

namespace Eto.Forms
{
    public abstract class Widget : IDisposable
    {
        public string ID { get; set; }
        /// <summary>The native control behind the widget: none here.</summary>
        public object ControlObject => null;
        public object Tag { get; set; }
        public bool IsDisposed { get; private set; }
        public void Dispose() { Dispose(true); IsDisposed = true; }
        protected virtual void Dispose(bool disposing) { }
    }

    public class Control : Widget
    {
        private bool _visible = true;
        public Container Parent { get; internal set; }
        public Window ParentWindow
        {
            get
            {
                for (Control c = this; c != null; c = c.Parent)
                    if (c is Window w) return w;
                return null;
            }
        }

        public bool Visible { get => _visible; set => _visible = value; }
        public virtual bool Enabled { get; set; } = true;
        public int Width { get => Size.Width; set => Size = new Size(value, Size.Height); }
        public int Height { get => Size.Height; set => Size = new Size(Size.Width, value); }
        public Size Size { get; set; } = new Size(-1, -1);
        public string ToolTip { get; set; }
        public Color BackgroundColor { get; set; }

        public event EventHandler<KeyEventArgs> KeyDown;
        public event EventHandler<MouseEventArgs> MouseDown;
        public event EventHandler<EventArgs> SizeChanged;
        public event EventHandler<EventArgs> Shown;

        /// <summary>The child controls, in order.</summary>
        public virtual IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();

        /// <summary>A string stands for a label showing it.</summary>
        public static implicit operator Control(string labelText) => new Label { Text = labelText };

        /// <summary>Takes the control out of its parent.</summary>
        public void Detach()
        {
            Parent?.Remove(this);
            Parent = null;
        }

        /// <summary>
        /// Does nothing here and no control tracks focus, while in Eto Focus moves keyboard focus
        /// to the control.
        /// </summary>
        public virtual void Focus() { }

        public virtual void OnKeyDown(KeyEventArgs e) => KeyDown?.Invoke(this, e);
        public virtual void OnMouseDown(MouseEventArgs e) => MouseDown?.Invoke(this, e);
        public virtual void OnShown(EventArgs e) => Shown?.Invoke(this, e);

        /// <summary>Host side: raises Shown on this control and all its children.</summary>
        public void RaiseShownTree()
        {
            OnShown(EventArgs.Empty);
            foreach (var child in VisualControls.ToList())
                    child.RaiseShownTree();
        }
    }

    public abstract class Container : Control
    {
        public Size ClientSize { get => Size; set => Size = value; }

        /// <summary>Removes a direct child.</summary>
        public virtual void Remove(Control child) { }

        internal void Adopt(Control child)
        {
            if (child != null) child.Parent = this;
        }
    }

    public class Panel : Container
    {
        private Control _content;
        public Control Content { get => _content; set { _content = value; Adopt(value); } }
        public Padding Padding { get; set; }
        public Size MinimumSize { get; set; }
        public override void Remove(Control child) { if (ReferenceEquals(_content, child)) _content = null; }
        public override IEnumerable<Control> VisualControls => _content == null ? Enumerable.Empty<Control>() : new[] { _content };
    }

    public class Scrollable : Panel
    {
        public bool ExpandContentWidth { get; set; } = true;
        public bool ExpandContentHeight { get; set; } = true;
        public BorderType Border { get; set; }
    }

    public enum BorderType { Bezel, Line, None }
}
