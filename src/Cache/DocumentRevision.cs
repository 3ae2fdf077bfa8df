/*
 * Counts content changes per Rhino document, keyed by its runtime serial number: each add, delete,
 * undelete, replace or attribute change of an object adds one, and closing a document drops its
 * counter, so a cache can keep the value from Get and rebuild when it differs.
 */
using System.Collections.Generic;
using Rhino;

namespace RhinoElnerio
{
    /// <summary>Per-document content revision counters for consumer caches.</summary>
    internal static class DocumentRevision
    {
        private static readonly Dictionary<uint, long> Revisions = new Dictionary<uint, long>();
        private static bool _started;

        /// <summary>
        /// A serial with no recorded change, including one whose document has closed, reads as 0.
        /// </summary>
        internal static long Get(uint serial)
        {
            lock (Revisions)
                return Revisions.TryGetValue(serial, out var rev) ? rev : 0L;
        }

        private static void Changed(uint serial)
        {
            lock (Revisions)
                Revisions[serial] = Get(serial) + 1L;
        }

        internal static void Start()
        {
            // Handlers are attached only once, so each event is counted once.
            if (_started) return;
            _started = true;
            RhinoDoc.AddRhinoObject += (s, e) => Changed(e.TheObject.Document.RuntimeSerialNumber);
            RhinoDoc.DeleteRhinoObject += (s, e) => Changed(e.TheObject.Document.RuntimeSerialNumber);
            RhinoDoc.UndeleteRhinoObject += (s, e) => Changed(e.TheObject.Document.RuntimeSerialNumber);
            RhinoDoc.ReplaceRhinoObject += (s, e) => Changed(e.Document.RuntimeSerialNumber);
            RhinoDoc.ModifyObjectAttributes += (s, e) => Changed(e.Document.RuntimeSerialNumber);
            RhinoDoc.CloseDocument += (s, e) =>
            {
                lock (Revisions) Revisions.Remove(e.Document.RuntimeSerialNumber);
                GuidRegistry.Clear();
            };
            RhinoDoc.ActiveDocumentChanged += (s, e) => GuidRegistry.Clear();
        }
    }
}
