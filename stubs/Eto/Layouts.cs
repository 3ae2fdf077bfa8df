// Stand-in for Eto.Forms layouts: they keep their rows and items; nothing is measured or drawn.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Eto.Drawing;

namespace Eto.Forms
{
    public enum Orientation { Horizontal, Vertical }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }

    /// <summary>A list that tells its owner layout when an item comes in, so children learn their parent.</summary>
    public class LayoutList<T> : Collection<T>
    {
        private readonly Action<T> _added;
        internal LayoutList(Action<T> added) { _added = added; }
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); _added(item); }
        protected override void SetItem(int index, T item) { base.SetItem(index, item); _added(item); }
        public void AddRange(IEnumerable<T> items) { foreach (var i in items) Add(i); }
    }

    public class TableCell
    {
        public Control Control { get; set; }
        public TableCell() { }
        /// <summary>
        /// scaleWidth is ignored, unlike Eto, where it sets the cell's ScaleWidth so the column
        /// takes spare width.
        /// </summary>
        public TableCell(Control control, bool scaleWidth = false) { Control = control; }
        public static implicit operator TableCell(Control control) => new TableCell(control);
        public static implicit operator TableCell(string text) => new TableCell(new Label { Text = text });
    }

    public class TableRow
    {
        public List<TableCell> Cells { get; } = new List<TableCell>();
        public bool ScaleHeight { get; set; }
        public TableRow() { }
        public TableRow(params TableCell[] cells) { if (cells != null) Cells.AddRange(cells); }
        public TableRow(IEnumerable<TableCell> cells) { if (cells != null) Cells.AddRange(cells); }
        public static implicit operator TableRow(Control control) => new TableRow(new TableCell(control));
    }

    public class TableLayout : Container
    {
        public LayoutList<TableRow> Rows { get; }
        public Size Spacing { get; set; }
        public Padding Padding { get; set; }

        public TableLayout() { Rows = new LayoutList<TableRow>(r => { foreach (var c in r?.Cells ?? new List<TableCell>()) Adopt(c?.Control); }); }
        public TableLayout(params TableRow[] rows) : this() { Rows.AddRange(rows.Where(r => r != null)); }

        public static TableLayout Horizontal(params TableCell[] cells) => new TableLayout(new TableRow(cells));
        public static TableLayout Horizontal(int spacing, params TableCell[] cells) =>
            new TableLayout(new TableRow(cells)) { Spacing = new Size(spacing, spacing) };

        public override void Remove(Control child)
        {
            foreach (var cell in Rows.Where(r => r != null).SelectMany(r => r.Cells))
                if (ReferenceEquals(cell?.Control, child)) cell.Control = null;
        }

        public override IEnumerable<Control> VisualControls =>
            Rows.Where(r => r != null).SelectMany(r => r.Cells).Where(c => c?.Control != null).Select(c => c.Control);
    }

    public class StackLayoutItem
    {
        public Control Control { get; set; }
        public bool Expand { get; set; }
        public HorizontalAlignment? HorizontalAlignment { get; set; }
        public VerticalAlignment? VerticalAlignment { get; set; }
        public StackLayoutItem() { }
        public StackLayoutItem(Control control, bool expand = false) { Control = control; Expand = expand; }
        public StackLayoutItem(Control control, HorizontalAlignment alignment, bool expand = false) { Control = control; HorizontalAlignment = alignment; Expand = expand; }
        public static implicit operator StackLayoutItem(Control control) => new StackLayoutItem(control);
        public static implicit operator StackLayoutItem(string text) => new StackLayoutItem(new Label { Text = text });
    }

    public class StackLayout : Container
    {
        public LayoutList<StackLayoutItem> Items { get; }
        public Orientation Orientation { get; set; } = Orientation.Vertical;
        public int Spacing { get; set; }
        public Padding Padding { get; set; }
        public HorizontalAlignment HorizontalContentAlignment { get; set; }

        public StackLayout() { Items = new LayoutList<StackLayoutItem>(i => Adopt(i?.Control)); }
        public StackLayout(params StackLayoutItem[] items) : this() { Items.AddRange(items.Where(i => i != null)); }

        public override void Remove(Control child)
        {
            foreach (var item in Items.Where(i => ReferenceEquals(i?.Control, child)).ToList()) Items.Remove(item);
        }

        public override IEnumerable<Control> VisualControls => Items.Where(i => i?.Control != null).Select(i => i.Control);
    }

    public class DynamicLayout : Container
    {
        private readonly List<Control> _controls = new List<Control>();
        public Padding Padding { get; set; }
        public Size Spacing { get; set; }

        /// <summary>
        /// xscale and yscale are ignored, whereas in Eto they set whether the control's cell scales
        /// horizontally and vertically.
        /// </summary>
        public void Add(Control control, bool? xscale = null, bool? yscale = null) { if (control != null) { _controls.Add(control); Adopt(control); } }
        /// <summary>
        /// Each control is added to one flat list, so no row is formed, unlike Eto's AddRow, which
        /// lays the controls side by side in a new row.
        /// </summary>
        public void AddRow(params Control[] controls) { foreach (var c in controls) Add(c); }
        public override void Remove(Control child) => _controls.Remove(child);

        public override IEnumerable<Control> VisualControls => _controls;
    }

    public class TabPage : Panel
    {
        public string Text { get; set; }
        public TabPage() { }
        public TabPage(Control content) { Content = content; }
    }

    public class TabControl : Container
    {
        public LayoutList<TabPage> Pages { get; }
        /// <summary>
        /// A plain property here: setting it never raises SelectedIndexChanged, whereas Eto raises
        /// the event when the selected tab changes.
        /// </summary>
        public int SelectedIndex { get; set; }
        public event EventHandler<EventArgs> SelectedIndexChanged;
        public TabControl() { Pages = new LayoutList<TabPage>(p => Adopt(p)); }
        public override IEnumerable<Control> VisualControls => Pages;
    }

    public class Expander : Panel
    {
        private Control _header;
        public Control Header { get => _header; set { _header = value; Adopt(value); } }
        public override IEnumerable<Control> VisualControls => new[] { _header }.Where(c => c != null).Concat(base.VisualControls);
        /// <summary>
        /// Setting Expanded never raises ExpandedChanged here, unlike Eto, which raises it when the
        /// state changes.
        /// </summary>
        public bool Expanded { get; set; }
        public event EventHandler<EventArgs> ExpandedChanged;
    }
}
