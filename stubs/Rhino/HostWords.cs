// Stand-in for the Rhino host program: since nothing is drawn, these words act on the open panels, forms,
// dialogs and menus (Eto.Forms.Application.OpenWindows):
//   show            prints each open window's control tree, every control numbered
//   click N         clicks button, link or menu item N (other controls get a primary mouse down)
//   type N text     sets the text of text box N (raising TextChanged)
//   pick N item     selects an item of drop-down or tab control N, by text or index
//   check N         toggles check box N
//   key N Keys      raises KeyDown on control N, e.g. "key 5 Enter", "key 5 Shift+Enter"
//   close N         closes open window N (the [N] of show)
//   nav N url       web view N follows a link to url, as a click on its page would (rhinoaurox://action/data)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Eto.Drawing;
using Eto.Forms;

namespace RhinoHost
{
    public static class HostWords
    {
        private static List<object> s_numbered = new List<object>();

        /// <summary>Prints each typed line as it is taken (when input is piped).</summary>
        public static bool EchoInput { get; set; }

        /// <summary>Runs the line when it is one of the words; returns false for any other line.</summary>
        public static bool TryRun(string line)
        {
            if (EchoInput) Console.WriteLine("> " + line);
            var trimmed = (line ?? "").Trim();
            var parts = trimmed.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return false;
            var word = parts[0].ToLowerInvariant();
            if (word == "show" && parts.Length == 1) { Show(); return true; }

            if (parts.Length < 2 || !int.TryParse(parts[1], out var n)) return false;
            var rest = parts.Length > 2 ? trimmed.Substring(trimmed.IndexOf(parts[1], parts[0].Length, StringComparison.Ordinal) + parts[1].Length).TrimStart() : "";
            switch (word)
            {
                case "click" when parts.Length == 2: Act(n, Click); return true;
                case "check" when parts.Length == 2: Act(n, Check); return true;
                case "close" when parts.Length == 2: Close(n); return true;
                case "type": Act(n, c => Type(c, rest)); return true;
                case "pick" when rest.Length > 0: Act(n, c => Pick(c, rest)); return true;
                case "key" when rest.Length > 0: Act(n, c => Key(c, rest)); return true;
                case "nav" when rest.Length > 0: Act(n, c => Nav(c, rest)); return true;
                default: return false;
            }
        }

        // ---- show ----

        private static void Show()
        {
            var windows = Application.OpenWindows;
            s_numbered = Number();
            if (windows.Count == 0) { Console.WriteLine("[Rhino] No panel, form or dialog is open."); return; }
            var sb = new StringBuilder();
            for (int w = 0; w < windows.Count; w++)
            {
                var win = windows[w];
                sb.AppendLine($"[{w + 1}] {KindOf(win.Root)} \"{win.Title}\"");
                if (win.Root is ContextMenu menu)
                    foreach (var item in menu.Items) Describe(sb, item, 1, true);
                else
                    Describe(sb, (Control)win.Root, 1, true);
            }
            Console.Write(sb.ToString());
        }

        private static string KindOf(object root) =>
            root is Dialog ? "Dialog" : root is Form ? "Form" : root is ContextMenu ? "Menu" : "Panel";

        private static void Describe(StringBuilder sb, object item, int depth, bool shown)
        {
            var indent = new string(' ', depth * 2);
            if (item is MenuItem mi)
            {
                sb.AppendLine($"{indent}{IndexOf(mi)} {mi.GetType().Name} {Quote(mi.Text)}{(mi.Enabled ? "" : " (disabled)")}");
                if (mi is ButtonMenuItem bmi)
                    foreach (var sub in bmi.Items) Describe(sb, sub, depth + 1, shown);
                return;
            }
            var c = (Control)item;
            var visible = shown && c.Visible;
            var flags = (c.Enabled ? "" : " (disabled)") + (visible ? "" : " (hidden)");
            sb.AppendLine($"{indent}{IndexOf(c)} {c.GetType().Name}{ValueOf(c)}{flags}");
            foreach (var child in c.VisualControls) Describe(sb, child, depth + 1, visible);
        }

        private static string ValueOf(Control c)
        {
            switch (c)
            {
                case PasswordBox p: return " " + Quote(new string('*', p.Text.Length));
                case CheckBox cb: return $" {Quote(cb.Text)} [{(cb.Checked == true ? "x" : cb.Checked == null ? "-" : " ")}]";
                case TextControl t: return " " + Quote(t.Text);
                case ListControl l:
                    var items = l.ShownItems;
                    var shownItems = items.Select((o, i) => (i == l.SelectedIndex ? "*" : "") + i + ":" + l.ItemText(o));
                    return $" [{string.Join(" | ", shownItems)}]";
                case ProgressBar pb: return $" {pb.Value}/{pb.MaxValue}";
                case WebView wv: return $" {wv.Url}{(wv.Html != null ? $" (html {wv.Html.Length} chars)" : "")}";
                case Window win: return " " + Quote(win.Title);
                case TabPage tp: return " " + Quote(tp.Text);
                case TabControl tc: return $" (page {tc.SelectedIndex})";
                case Expander ex: return ex.Expanded ? " (expanded)" : " (collapsed)";
                default: return "";
            }
        }

        private static string Quote(string s)
        {
            s = (s ?? "").Replace("\r", "").Replace("\n", "\\n");
            if (s.Length > 120) s = s.Substring(0, 117) + "...";
            return "\"" + s + "\"";
        }

        private static int IndexOf(object o) => s_numbered.IndexOf(o) + 1;

        /// <summary>Numbers every control and menu item of the open windows, depth first, from 1.</summary>
        private static List<object> Number()
        {
            var list = new List<object>();
            void Walk(object o)
            {
                list.Add(o);
                if (o is ButtonMenuItem bmi) foreach (var s in bmi.Items) Walk(s);
                else if (o is Control c) foreach (var child in c.VisualControls) Walk(child);
            }
            foreach (var w in Application.OpenWindows)
            {
                if (w.Root is ContextMenu menu) foreach (var i in menu.Items) Walk(i);
                else Walk(w.Root);
            }
            return list;
        }

        // ---- acting on control N ----

        private static void Act(int n, Action<object> action)
        {
            var numbered = s_numbered.Count > 0 ? s_numbered : Number();
            if (n < 1 || n > numbered.Count) { Console.WriteLine($"[Rhino] No control {n}; type show."); return; }
            var target = numbered[n - 1];
            if (target is Control c && (c.IsDisposed || !IsOpen(c)))
            {
                Console.WriteLine($"[Rhino] Control {n} is no longer open; type show.");
                return;
            }
            try { action(target); }
            catch (Exception ex) { Console.WriteLine($"[Rhino] {ex.GetType().Name}: {ex.Message}"); }
        }

        private static bool IsOpen(Control c)
        {
            var root = c;
            while (root.Parent != null) root = root.Parent;
            return Application.OpenWindows.Any(w => ReferenceEquals(w.Root, root));
        }

        private static bool Usable(Control c)
        {
            for (var p = c; p != null; p = p.Parent)
                if (!p.Visible) { Console.WriteLine("[Rhino] That control is hidden."); return false; }
            if (!c.Enabled) { Console.WriteLine("[Rhino] That control is disabled."); return false; }
            return true;
        }

        private static void Click(object target)
        {
            switch (target)
            {
                case MenuItem mi:
                    foreach (var w in Application.OpenWindows.Where(w => w.Root is ContextMenu m && Contains(m.Items, mi)))
                        w.Close();
                    mi.PerformClick();
                    break;
                case Button b when Usable(b): b.PerformClick(); break;
                case LinkButton l when Usable(l): l.PerformClick(); break;
                case CheckBox cb when Usable(cb): cb.Checked = !(cb.Checked ?? false); break;
                case Control c when !(c is Button) && !(c is LinkButton) && Usable(c):
                    var at = new PointF(1, 1);
                    // Only a mouse down at (1, 1) is raised here, with no MouseUp after it as a
                    // real click would bring.
                    c.OnMouseDown(new MouseEventArgs(MouseButtons.Primary, Keys.None, at));
                    break;
            }
        }

        private static bool Contains(IEnumerable<MenuItem> items, MenuItem target) =>
            items.Any(i => ReferenceEquals(i, target) || (i is ButtonMenuItem b && Contains(b.Items, target)));

        private static void Check(object target)
        {
            if (target is CheckBox cb) { if (Usable(cb)) cb.Checked = !(cb.Checked ?? false); }
            else Console.WriteLine("[Rhino] That control is not a check box.");
        }

        private static void Type(object target, string text)
        {
            switch (target)
            {
                case TextBox _:
                case TextArea _:
                case PasswordBox _:
                    var t = (TextControl)target;
                    if (Usable(t)) t.Text = text;
                    break;
                default: Console.WriteLine("[Rhino] That control takes no typing."); break;
            }
        }

        private static void Pick(object target, string item)
        {
            if (target is TabControl tc)
            {
                var page = tc.Pages.Select((p, i) => (p, i)).FirstOrDefault(x => string.Equals(x.p.Text, item, StringComparison.OrdinalIgnoreCase));
                if (page.p != null) tc.SelectedIndex = page.i;
                else if (int.TryParse(item, out var pi) && pi >= 0 && pi < tc.Pages.Count) tc.SelectedIndex = pi;
                else Console.WriteLine($"[Rhino] No page \"{item}\".");
                return;
            }
            if (!(target is ListControl l)) { Console.WriteLine("[Rhino] That control has no items to pick."); return; }
            if (!Usable(l)) return;
            var items = l.ShownItems;
            for (int i = 0; i < items.Count; i++)
                if (string.Equals(l.ItemText(items[i]), item, StringComparison.OrdinalIgnoreCase)) { l.SelectedIndex = i; return; }
            if (int.TryParse(item, out var index) && index >= 0 && index < items.Count) { l.SelectedIndex = index; return; }
            Console.WriteLine($"[Rhino] No item \"{item}\".");
        }

        private static void Key(object target, string keyText)
        {
            if (!(target is Control c)) { Console.WriteLine("[Rhino] That is not a control."); return; }
            var keys = Keys.None;
            foreach (var part in keyText.Split('+').Select(p => p.Trim()))
            {
                if (!Enum.TryParse<Keys>(part, true, out var k)) { Console.WriteLine($"[Rhino] Unknown key \"{part}\"."); return; }
                keys |= k;
            }
            if (!Usable(c)) return;
            // Only KeyDown is raised; a real key press is followed by KeyUp.
            c.OnKeyDown(new KeyEventArgs(keys, KeyEventType.KeyDown));
        }

        private static void Nav(object target, string url)
        {
            if (!(target is WebView wv)) { Console.WriteLine("[Rhino] That control is not a web view."); return; }
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) { Console.WriteLine($"[Rhino] \"{url}\" is not an address."); return; }
            wv.FollowLink(uri);
        }

        private static void Close(int n)
        {
            var windows = Application.OpenWindows;
            if (n < 1 || n > windows.Count) { Console.WriteLine($"[Rhino] No open window {n}; type show."); return; }
            windows[n - 1].Close();
        }
    }
}
