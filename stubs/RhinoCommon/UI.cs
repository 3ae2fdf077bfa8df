// Stand-in for RhinoCommon's Rhino.UI: dockable panels and the main window, as Rhino Elnerio calls them.
// An open panel is listed among the host's open windows (Eto.Forms.Application.OpenWindows); nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public static class Panels
    {
        private sealed class Registration
        {
            public Type Type;
            public string Caption;
            public Eto.Forms.Panel Instance;
            public bool Visible;
        }

        private static readonly Dictionary<Guid, Registration> s_panels = new Dictionary<Guid, Registration>();

        /// <summary>
        /// The plugin and icon arguments are ignored in this stub, unlike Rhino, which shows the
        /// icon on the panel's tab; only the panel type and caption are kept.
        /// </summary>
        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, System.Drawing.Icon icon)
        {
            var id = panelType.GetCustomAttribute<GuidAttribute>()?.Value;
            if (id == null) throw new ArgumentException("A panel class needs a [Guid] attribute: " + panelType.FullName);
            s_panels[new Guid(id)] = new Registration { Type = panelType, Caption = caption };
        }

        public static void OpenPanel(Guid panelId)
        {
            if (!s_panels.TryGetValue(panelId, out var reg))
            {
                RhinoApp.WriteLine($"[Rhino] No panel is registered with id {panelId}.");
                return;
            }
            if (reg.Visible) return;
            if (reg.Instance == null || reg.Instance.IsDisposed) reg.Instance = CreatePanel(reg.Type);
            reg.Visible = true;
            Eto.Forms.Application.AddOpen(new Eto.Forms.OpenWindow(reg.Caption, reg.Instance, () => ClosePanel(panelId)));
            reg.Instance.RaiseShownTree();
        }

        public static void ClosePanel(Guid panelId)
        {
            if (!s_panels.TryGetValue(panelId, out var reg) || !reg.Visible) return;
            reg.Visible = false;
            Eto.Forms.Application.RemoveOpen(reg.Instance);
        }

        public static bool IsPanelVisible(Guid panelId) => s_panels.TryGetValue(panelId, out var reg) && reg.Visible;

        private static Eto.Forms.Panel CreatePanel(Type type)
        {
            var withSerial = type.GetConstructor(new[] { typeof(uint) });
            if (withSerial != null) return (Eto.Forms.Panel)withSerial.Invoke(new object[] { RhinoApp.ActiveDocSerialNumber() });
            return (Eto.Forms.Panel)Activator.CreateInstance(type);
        }
    }

    public static class EtoExtensions
    {
        /// <summary>Shows the dialog modally; Rhino's views would stay live, here the host's loop keeps turning.</summary>
        public static void ShowSemiModal(this Eto.Forms.Dialog dialog, RhinoDoc document, Eto.Forms.Window parent) =>
            dialog.ShowModal(parent);
    }

    public static class RhinoEtoApp
    {
        private sealed class MainWindowForm : Eto.Forms.Form { }

        /// <summary>Rhino's main window: a form that is never shown.</summary>
        public static Eto.Forms.Window MainWindow { get; } = new MainWindowForm { Title = "Rhino" };
    }
}
