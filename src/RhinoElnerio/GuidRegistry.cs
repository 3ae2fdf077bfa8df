/*
 * Keeps a process-wide, two-way map between Rhino object IDs and names, so callers can pass either
 * a GUID string or a name. TrackName and Unregister keep both dictionaries consistent, and a name
 * points back to an ID only while that ID still owns it. PurgeDeleted drops entries for objects
 * missing from the given document.
 */
using System;
using System.Collections.Generic;
using Rhino;

namespace RhinoElnerio
{
    public static class GuidRegistry
    {
        /// <summary>
        /// Names compare case-insensitively, so "Wall" and "wall" are the same key.
        /// </summary>
        private static readonly Dictionary<string, Guid> _nameToGuid = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<Guid, string> _guidToName = new Dictionary<Guid, string>();

        public static void TrackName(Guid id, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            if (_guidToName.TryGetValue(id, out var oldName))
            {
                // Only removes the old name if this ID still owns it: if A was "x", then B took
                // "x", renaming A must leave "x" pointing to B.
                if (_nameToGuid.TryGetValue(oldName, out var owner) && owner == id)
                    _nameToGuid.Remove(oldName);
            }
            _guidToName[id] = name;
            // Overwriting hands the name to this ID, while the previous owner keeps its ID-to-name
            // entry.
            _nameToGuid[name] = id;
        }

        public static void Unregister(Guid id)
        {
            if (_guidToName.TryGetValue(id, out var name))
            {
                if (_nameToGuid.TryGetValue(name, out var owner) && owner == id)
                    _nameToGuid.Remove(name);
                _guidToName.Remove(id);
            }
        }

        public static Guid? FindByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            if (_nameToGuid.TryGetValue(name, out var id)) return id;
            return null;
        }

        public static string GetName(Guid id)
        {
            return _guidToName.TryGetValue(id, out var name) ? name : null;
        }

        public static void PurgeDeleted(RhinoDoc doc)
        {
            if (_guidToName.Count == 0) return;
            var live = new HashSet<Guid>();
            foreach (var obj in doc.Objects)
                live.Add(obj.Id);
            // Stale IDs are gathered first because Unregister changes _guidToName, and changing a
            // dictionary while enumerating its Keys throws.
            var stale = new List<Guid>();
            foreach (var id in _guidToName.Keys)
            {
                if (!live.Contains(id))
                    stale.Add(id);
            }
            foreach (var id in stale)
                Unregister(id);
        }

        /// <summary>
        /// Resolve a GUID string that may actually be a human-readable name.
        /// </summary>
        public static Guid ResolveIdOrName(string value)
        {
            // Parsing as a GUID comes first, so a name that is itself a valid GUID string is read
            // as an ID.
            if (Guid.TryParse(value, out var id)) return id;
            var lookup = FindByName(value);
            if (lookup.HasValue) return lookup.Value;
            throw new ArgumentException($"'{value}' is not a valid GUID and no object with that name was found. Use get_scene_info or filter_objects to find valid IDs.");
        }

        public static void Clear()
        {
            _nameToGuid.Clear();
            _guidToName.Clear();
        }
    }
}
