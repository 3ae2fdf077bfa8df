using System;
using System.Collections.Generic;
using Rhino;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Notices changes to the document that the AI's own tool calls did not make (the user editing the model
    /// while a turn runs). Snapshot starts a window; changes seen while Paused (a tool is running) are the
    /// tool's own and are not counted; CheckForChanges describes what else changed since the Snapshot.
    /// </summary>
    internal sealed class SceneChangeDetector
    {
        private readonly object _lock = new object();
        private readonly HashSet<Guid> _added = new HashSet<Guid>();
        private readonly HashSet<Guid> _deleted = new HashSet<Guid>();
        private readonly HashSet<Guid> _modified = new HashSet<Guid>();
        private bool _listening;
        private bool _paused;

        public void Snapshot()
        {
            lock (_lock)
            {
                ClearCounts();
                _paused = false;
                if (_listening) return;
                _listening = true;
            }
            RhinoDoc.AddRhinoObject += OnAdd;
            RhinoDoc.DeleteRhinoObject += OnDelete;
            RhinoDoc.ReplaceRhinoObject += OnReplace;
            RhinoDoc.ModifyObjectAttributes += OnModify;
        }

        public void Pause() { lock (_lock) _paused = true; }

        public void Resume() { lock (_lock) _paused = false; }

        /// <summary>A short note on changes made outside the tool calls since the last Snapshot, or null.</summary>
        public string CheckForChanges()
        {
            lock (_lock)
            {
                if (_added.Count == 0 && _deleted.Count == 0 && _modified.Count == 0) return null;
                var parts = new List<string>();
                if (_added.Count > 0) parts.Add($"{_added.Count} object(s) added");
                if (_deleted.Count > 0) parts.Add($"{_deleted.Count} deleted");
                if (_modified.Count > 0) parts.Add($"{_modified.Count} modified");
                return "[Scene changed outside your tool calls: " + string.Join(", ", parts) +
                       ". Re-check the scene before relying on earlier object ids.]";
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                ClearCounts();
                _paused = false;
                if (!_listening) return;
                _listening = false;
            }
            RhinoDoc.AddRhinoObject -= OnAdd;
            RhinoDoc.DeleteRhinoObject -= OnDelete;
            RhinoDoc.ReplaceRhinoObject -= OnReplace;
            RhinoDoc.ModifyObjectAttributes -= OnModify;
        }

        private void ClearCounts() { _added.Clear(); _deleted.Clear(); _modified.Clear(); }

        private void Record(HashSet<Guid> set, Guid id)
        {
            lock (_lock)
            {
                if (_paused || id == Guid.Empty) return;
                set.Add(id);
            }
        }

        private void OnAdd(object sender, Rhino.DocObjects.RhinoObjectEventArgs e) => Record(_added, e.TheObject?.Id ?? Guid.Empty);
        private void OnDelete(object sender, Rhino.DocObjects.RhinoObjectEventArgs e) => Record(_deleted, e.TheObject?.Id ?? Guid.Empty);
        private void OnReplace(object sender, Rhino.DocObjects.RhinoReplaceObjectEventArgs e) => Record(_modified, e.NewRhinoObject?.Id ?? Guid.Empty);
        private void OnModify(object sender, Rhino.DocObjects.RhinoModifyObjectAttributesEventArgs e) => Record(_modified, e.RhinoObject?.Id ?? Guid.Empty);
    }
}
