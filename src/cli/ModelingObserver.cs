/*
 * Watches Rhino document add, delete and replace events while started and not paused, and turns
 * each one into an ActivityRecord in a shared buffer. Each record restarts a one-shot timer. When
 * the timer fires, the buffered batch is taken under the lock and condensed by BuildSummary into
 * bullet lines grouped by action and object type. The result is queued as an Observation and
 * raised through OnActivitySummary. Callers collect queued observations with DrainObservations;
 * Stop and Dispose detach the handlers, cancel the timer and drop unsummarised records, but leave
 * queued observations in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoElnerio.AI
{
    public class ModelingObserver : IDisposable
    {
        // Edits are batched: every new edit restarts the timer, and once no edit
        // has arrived for this long the batch is summarised as one observation.
        public int DebouncePeriodMs { get; set; } = 5000;

        /// <summary>
        /// Records gathered since the last timer flush; read and written only inside _lock.
        /// </summary>
        private readonly List<ActivityRecord> _buffer = new List<ActivityRecord>();
        /// <summary>
        /// Summarised batches in arrival order, emptied only by DrainObservations.
        /// </summary>
        private readonly Queue<Observation> _observations = new Queue<Observation>();
        private readonly object _lock = new object();
        /// <summary>
        /// Null until the first record arrives and again after Stop; it is replaced on every
        /// record.
        /// </summary>
        private System.Threading.Timer _debounceTimer;
        private bool _isActive;
        /// <summary>
        /// While set, events are ignored, and a batch whose timer fires during the pause is
        /// discarded.
        /// </summary>
        private bool _isPaused;

        /// <summary>
        /// Receives the summary text and the number of records it covers, on the timer's
        /// thread-pool thread.
        /// </summary>
        public event Action<string, int> OnActivitySummary;

        public bool IsActive => _isActive;

        /// <summary>
        /// Copies and clears inside one lock, so no observation is returned twice or lost between
        /// the copy and the clear; returns an empty list when nothing is queued.
        /// </summary>
        public List<Observation> DrainObservations()
        {
            lock (_lock)
            {
                var result = new List<Observation>(_observations);
                _observations.Clear();
                return result;
            }
        }

        public int PendingCount { get { lock (_lock) return _observations.Count; } }

        public void Start()
        {
            // Without this guard a second Start would subscribe the handlers twice and record
            // every edit twice.
            if (_isActive) return;
            _isActive = true;
            RhinoDoc.AddRhinoObject += OnObjectAdded;
            RhinoDoc.DeleteRhinoObject += OnObjectDeleted;
            RhinoDoc.ReplaceRhinoObject += OnObjectReplaced;
            RhinoApp.WriteLine("[Rhino Elnerio] Watch & Learn mode started.");
        }

        public void Stop()
        {
            if (!_isActive) return;
            _isActive = false;
            RhinoDoc.AddRhinoObject -= OnObjectAdded;
            RhinoDoc.DeleteRhinoObject -= OnObjectDeleted;
            RhinoDoc.ReplaceRhinoObject -= OnObjectReplaced;
            _debounceTimer?.Dispose();
            _debounceTimer = null;
            lock (_lock) { _buffer.Clear(); }
            RhinoApp.WriteLine("[Rhino Elnerio] Watch & Learn mode stopped.");
        }

        public void Pause() => _isPaused = true;
        public void Resume() => _isPaused = false;

        private void OnObjectAdded(object sender, RhinoObjectEventArgs e)
        {
            if (!_isActive || _isPaused) return;
            var obj = e.TheObject;
            if (obj == null) return;
            RecordActivity("created", obj);
        }

        private void OnObjectDeleted(object sender, RhinoObjectEventArgs e)
        {
            if (!_isActive || _isPaused) return;
            var obj = e.TheObject;
            if (obj == null) return;
            RecordActivity("deleted", obj);
        }

        private void OnObjectReplaced(object sender, RhinoReplaceObjectEventArgs e)
        {
            if (!_isActive || _isPaused) return;
            // A replace event reports the new object when present, falling back to the old one.
            var obj = e.NewRhinoObject ?? e.OldRhinoObject;
            if (obj == null) return;
            RecordActivity("modified", obj);
        }

        private void RecordActivity(string action, RhinoObject obj)
        {
            // The layer index is range-checked against the layer table, and any exception leaves
            // the name empty rather than losing the record.
            var layerName = "";
            try
            {
                var doc = obj.Document;
                if (doc != null && obj.Attributes.LayerIndex >= 0 && obj.Attributes.LayerIndex < doc.Layers.Count)
                    layerName = doc.Layers[obj.Attributes.LayerIndex]?.Name ?? "";
            }
            catch { }

            double[] bbox = null;
            try
            {
                // The bounding box is stored as min X, Y, Z then max X, Y, Z, or stays null when
                // geometry is missing or the box is invalid.
                var bb = obj.Geometry?.GetBoundingBox(true);
                if (bb is { } box && box.IsValid)
                    bbox = new[] { box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z };
            }
            catch { }

            var record = new ActivityRecord
            {
                Action = action,
                ObjectType = obj.ObjectType.ToString(),
                ObjectName = obj.Name ?? "",
                Layer = layerName,
                Timestamp = DateTime.Now,
                ObjectId = obj.Id.ToString(),
                BoundingBox = bbox
            };

            lock (_lock) { _buffer.Add(record); }
            // The period is Infinite, so the timer fires once; recreating it pushes that firing
            // later. With 5000 ms and edits at 0 s and 3 s, a single flush happens at 8 s.
            _debounceTimer?.Dispose();
            _debounceTimer = new System.Threading.Timer(OnDebounceElapsed, null, DebouncePeriodMs, System.Threading.Timeout.Infinite);
        }

        private void OnDebounceElapsed(object state)
        {
            List<ActivityRecord> batch;
            lock (_lock)
            {
                // The buffer can be empty here, for example after Stop has cleared it.
                if (_buffer.Count == 0) return;
                batch = new List<ActivityRecord>(_buffer);
                _buffer.Clear();
            }

            // The batch has already been removed from the buffer, so returning here drops it.
            if (_isPaused) return;

            var summary = BuildSummary(batch);
            lock (_lock)
            {
                _observations.Enqueue(new Observation
                {
                    Summary = summary,
                    ActivityCount = batch.Count,
                    Timestamp = DateTime.Now
                });
            }

            OnActivitySummary?.Invoke(summary, batch.Count);
        }

        private static string BuildSummary(List<ActivityRecord> activities)
        {
            // GroupBy keeps first-seen order. Three created curves named A, B and unnamed on layer
            // L become "- Created 3 Curve(s) (A, B) on layer 'L'". Up to three distinct names are
            // listed, and only the first non-empty layer.
            var groups = activities
                .GroupBy(a => new { a.Action, a.ObjectType })
                .Select(g =>
                {
                    var count = g.Count();
                    var action = g.Key.Action;
                    var objType = g.Key.ObjectType;

                    var verb = count == 1 ? $"{Capitalize(action)} a {objType}" : $"{Capitalize(action)} {count} {objType}(s)";

                    var names = g.Where(a => !string.IsNullOrEmpty(a.ObjectName)).Select(a => a.ObjectName).Distinct().Take(3).ToList();
                    if (names.Count > 0)
                        verb += $" ({string.Join(", ", names)})";

                    var layer = g.Select(a => a.Layer).Where(l => !string.IsNullOrEmpty(l)).Distinct().FirstOrDefault();
                    if (!string.IsNullOrEmpty(layer))
                        verb += $" on layer '{layer}'";

                    return verb;
                })
                .ToList();

            return string.Join("\n", groups.Select(g => "- " + g));
        }

        private static string Capitalize(string s)
        {
            // Only the first character is upper-cased; null or empty input comes back unchanged.
            if (string.IsNullOrEmpty(s)) return s;
            return char.ToUpper(s[0]) + s.Substring(1);
        }

        public void Dispose() => Stop();
    }

    public class Observation
    {
        public string Summary { get; set; }
        public int ActivityCount { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class ActivityRecord
    {
        public string Action { get; set; }
        public string ObjectType { get; set; }
        public string ObjectName { get; set; }
        public string Layer { get; set; }
        public DateTime Timestamp { get; set; }
        public string ObjectId { get; set; }
        public double[] BoundingBox { get; set; }
    }
}
