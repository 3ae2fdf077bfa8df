// Stand-in for Eto.Forms common controls: each keeps its value and raises its events; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Eto.Drawing;

namespace Eto.Forms
{
    public enum WrapMode { None, Word, Character }

    public abstract class TextControl : Control
    {
        private string _text = "";
        public virtual string Text
        {
            get => _text;
            set
            {
                var v = value ?? "";
                if (v == _text) return;
                _text = v;
                OnTextChanged(EventArgs.Empty);
            }
        }
        public Font Font { get; set; }
        public Color TextColor { get; set; }
        public event EventHandler<EventArgs> TextChanged;
        protected virtual void OnTextChanged(EventArgs e) => TextChanged?.Invoke(this, e);
    }

    public class Label : TextControl
    {
        public WrapMode Wrap { get; set; } = WrapMode.Word;
        public VerticalAlignment VerticalAlignment { get; set; }
    }

    public class Button : TextControl
    {
        public Size MinimumSize { get; set; }
        /// <summary>A platform style name; nothing is drawn here.</summary>
        public string Style { get; set; }
        public event EventHandler<EventArgs> Click;
        public Button() { }
        public Button(EventHandler<EventArgs> click) { Click += click; }
        public void PerformClick() { if (Enabled) Click?.Invoke(this, EventArgs.Empty); }
    }

    public class LinkButton : TextControl
    {
        public event EventHandler<EventArgs> Click;
        public void PerformClick() { if (Enabled) Click?.Invoke(this, EventArgs.Empty); }
    }

    public class TextBox : TextControl
    {
        public string PlaceholderText { get; set; }
        public bool ReadOnly { get; set; }
        public int CaretIndex { get; set; }
        /// <summary>
        /// Does nothing here, while Eto's TextBox.SelectAll selects the whole text; no selection is
        /// kept.
        /// </summary>
        public void SelectAll() { }
    }

    public class PasswordBox : TextControl
    {
        public bool ReadOnly { get; set; }
    }

    public class TextArea : TextControl
    {
        public bool ReadOnly { get; set; }
        public bool Wrap { get; set; } = true;
        public int CaretIndex { get; set; }
        /// <summary>
        /// A plain stored value here: setting it leaves Text unchanged, whereas in Eto setting
        /// SelectedText replaces the selected part of the text.
        /// </summary>
        public string SelectedText { get; set; } = "";
        /// <summary>
        /// scrollToCursor is ignored, since nothing scrolls here, while Eto can move the view to
        /// the caret; the text goes through the Text setter, so appending a non-empty string raises
        /// TextChanged once.
        /// </summary>
        public void Append(string text, bool scrollToCursor = false) => Text += text;
        public void SelectAll() { }
    }

    public class CheckBox : TextControl
    {
        private bool? _checked = false;
        public bool? Checked
        {
            get => _checked;
            set { if (_checked == value) return; _checked = value; CheckedChanged?.Invoke(this, EventArgs.Empty); }
        }
        public event EventHandler<EventArgs> CheckedChanged;
    }

    public interface IListItem
    {
        string Text { get; set; }
        string Key { get; }
    }

    public class ListItem : IListItem
    {
        private string _key;
        public string Text { get; set; }
        public string Key { get => _key ?? Text; set => _key = value; }
        public object Tag { get; set; }
        public override string ToString() => Text;
        public static implicit operator ListItem(string text) => new ListItem { Text = text };
    }

    /// <summary>The behaviour of DropDown: items, a data store and the selection.</summary>
    public abstract class ListControl : Control
    {
        private int _selectedIndex = -1;
        private IEnumerable<object> _dataStore;
        public ListItemCollection Items { get; } = new ListItemCollection();
        public Font Font { get; set; }
        public Color TextColor { get; set; }

        /// <summary>The items as shown: the data store when one is set, else Items.</summary>
        public IList<object> ShownItems => _dataStore != null ? _dataStore.ToList() : Items.Cast<object>().ToList();

        public IEnumerable<object> DataStore
        {
            get => _dataStore;
            set { _dataStore = value; SelectedIndex = -1; }
        }

        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (value == _selectedIndex) return;
                _selectedIndex = value;
                SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public object SelectedValue
        {
            get { var items = ShownItems; return _selectedIndex >= 0 && _selectedIndex < items.Count ? items[_selectedIndex] : null; }
            set => SelectedIndex = ShownItems.IndexOf(value);
        }

        public string SelectedKey
        {
            get => SelectedValue is IListItem li ? li.Key : SelectedValue?.ToString();
            set
            {
                var items = ShownItems;
                for (int i = 0; i < items.Count; i++)
                    if ((items[i] is IListItem li ? li.Key : items[i]?.ToString()) == value) { SelectedIndex = i; return; }
                SelectedIndex = -1;
            }
        }

        public string ItemText(object item) =>
item is IListItem li ? li.Text : item?.ToString();

        public event EventHandler<EventArgs> SelectedIndexChanged;
    }

    public class ListItemCollection : Collection<IListItem>
    {
        public void Add(string text) => Add(new ListItem { Text = text });
        public void Add(string text, string key) => Add(new ListItem { Text = text, Key = key });
        public void AddRange(IEnumerable<IListItem> items) { foreach (var i in items) Add(i); }
    }

    public class DropDown : ListControl { }

    public class ProgressBar : Control
    {
        public int Value { get; set; }
        public int MinValue { get; set; }
        public int MaxValue { get; set; } = 100;
        public bool Indeterminate { get; set; }
    }

    public class Drawable : Panel
    {
        public event EventHandler<PaintEventArgs> Paint;
        /// <summary>
        /// Does nothing and Paint is never raised here, whereas in Eto Invalidate makes the control
        /// repaint through its Paint event.
        /// </summary>
        public void Invalidate() { }
    }

    public class PaintEventArgs : EventArgs
    {
        public Graphics Graphics { get; }
        public RectangleF ClipRectangle { get; }
        public PaintEventArgs(Graphics graphics, RectangleF clipRectangle) { Graphics = graphics; ClipRectangle = clipRectangle; }
    }

    /// <summary>A browser control that runs no script: it keeps its Url and HTML.</summary>
    public class WebView : Control
    {
        public Uri Url { get; set; }
        public string Html { get; private set; }
        /// <summary>The page's title; a page that runs no script never sets one.</summary>
        public string DocumentTitle { get; private set; }

        public event EventHandler<WebViewLoadedEventArgs> DocumentLoaded;
        public event EventHandler<WebViewLoadingEventArgs> DocumentLoading;
        public event EventHandler<EventArgs> DocumentTitleChanged;

        public void LoadHtml(string html, Uri baseUri = null)
        {
            Html = html;
            Url = baseUri;
            DocumentLoaded?.Invoke(this, new WebViewLoadedEventArgs(baseUri));
        }

        /// <summary>Follows a link on the page: DocumentLoading first, then the new address unless a handler cancels.</summary>
        public void FollowLink(Uri uri)
        {
            var e = new WebViewLoadingEventArgs(uri, true);
            DocumentLoading?.Invoke(this, e);
            if (!e.Cancel) Url = uri;
        }

        /// <summary>No script runs here; each one is printed (its first 120 characters) so the page's traffic shows.</summary>
        public string ExecuteScript(string script)
        {
            Console.WriteLine("[WebView] " + (script.Length > 120 ? script.Substring(0, 120) : script));
            // Always gives null, where Eto returns the script's result as a string.
            return null;
        }
    }

    public class WebViewLoadedEventArgs : EventArgs
    {
        public Uri Uri { get; }
        public WebViewLoadedEventArgs(Uri uri) { Uri = uri; }
    }

    public class WebViewLoadingEventArgs : CancelEventArgs
    {
        public Uri Uri { get; }
        public bool IsMainFrame { get; }
        public WebViewLoadingEventArgs(Uri uri, bool isMainFrame) { Uri = uri; IsMainFrame = isMainFrame; }
    }
}
