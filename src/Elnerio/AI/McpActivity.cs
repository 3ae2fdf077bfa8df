/*
 * Keeps a shared record of the latest successful and failed MCP command under one lock, giving
 * readers copies and raising Changed after each update. Reset starts a new listener value and
 * clears the record. Record calls carrying any other listener value are dropped, so results from a
 * stopped stream cannot overwrite the fresh state.
 */
using System;

namespace RhinoElnerio.AI
{
    /// <summary>Live summary of recent MCP command outcomes.</summary>
    public static class McpActivity
    {
        public sealed class Snapshot
        {
            public DateTime? LastSuccessUtc { get; internal set; }
            public string LastSuccessCommand { get; internal set; }
            public DateTime? LastFailureUtc { get; internal set; }
            public string LastFailureCommand { get; internal set; }
            public string LastFailureError { get; internal set; }
            /// <summary>
            /// True when a failure exists and is newer than the last success, or when no success
            /// has been recorded yet.
            /// </summary>
            public bool LatestIsFailure => LastFailureUtc.HasValue &&
                (!LastSuccessUtc.HasValue || LastFailureUtc.Value > LastSuccessUtc.Value);
        }

        private static readonly object Gate = new object();
        private static Snapshot _current = new Snapshot();
        private static string _listener;
        public static event Action Changed;

        /// <summary>
        /// Returns a copy so callers hold stable data; Record also swaps in a new instance rather
        /// than editing the shared one.
        /// </summary>
        public static Snapshot Current { get { lock (Gate) return Copy(_current); } }

        public static void Record(string command, bool success, string error, string listener = null)
        {
            lock (Gate)
            {
                if (listener != _listener) return; // ignore a stream stopped before this command completed
                var next = Copy(_current);
                if (success)
                {
                    next.LastSuccessUtc = DateTime.UtcNow;
                    next.LastSuccessCommand = command;
                }
                else
                {
                    next.LastFailureUtc = DateTime.UtcNow;
                    next.LastFailureCommand = command;
                    next.LastFailureError = error;
                }
                _current = next;
            }
            // Raised after the lock is released so handlers do not hold up other recorders; any
            // handler exception is swallowed.
            try { Changed?.Invoke(); } catch { }
        }

        public static void Reset(string listener = null)
        {
            lock (Gate) { _listener = listener; _current = new Snapshot(); }
            try { Changed?.Invoke(); } catch { }
        }

        private static Snapshot Copy(Snapshot s) => new Snapshot
        {
            LastSuccessUtc = s.LastSuccessUtc,
            LastSuccessCommand = s.LastSuccessCommand,
            LastFailureUtc = s.LastFailureUtc,
            LastFailureCommand = s.LastFailureCommand,
            LastFailureError = s.LastFailureError
        };
    }
}
