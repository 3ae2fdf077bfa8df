/*
 * Tracks requests by session and request ID so that a repeated request gets its recorded state
 * back instead of running again. Callers build a Digest of the normalized request, call Reserve
 * before running and call Update as the state changes, and Lookup reports the state later. Every
 * entry sits in one dictionary behind a single lock. Trim runs inside that lock to bound the entry
 * count and the stored response bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio
{
    /// <summary>
    /// In-memory idempotency state for requests. It is not persisted.
    /// </summary>
    internal sealed class RequestLedger
    {
        /// <summary>
        /// These are the caps on total entries, on entries still queued or running, and on the
        /// summed UTF-8 bytes of stored responses.
        /// </summary>
        private const int MaxEntries = 4096, MaxActive = 128, MaxBytes = 8 * 1024 * 1024;
        private sealed class Entry
        {
            internal string Digest, Response;
            /// <summary>
            /// New entries start queued. Active counts queued and running as in flight, and Trim
            /// never removes or sheds those.
            /// </summary>
            internal string State = "queued";
            internal DateTime Updated = DateTime.UtcNow;
        }
        private readonly object _gate = new object();
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

        private static bool Active(Entry e) => e.State == "queued" || e.State == "running";
        private static string Key(string session, string id) => session + ":" + id;

        private void Trim()
        {
            // In the first pass, finished entries that haven't been updated for more than ten
            // minutes are dropped.
            foreach (var old in _entries.Where(p => !Active(p.Value) && DateTime.UtcNow - p.Value.Updated > TimeSpan.FromMinutes(10)).Select(p => p.Key).ToArray())
                _entries.Remove(old);
            var bytes = _entries.Values.Sum(e => e.Response == null ? 0 : Encoding.UTF8.GetByteCount(e.Response));
            // In the second pass, finished entries are visited oldest first. Their stored
            // responses are shed until the byte cap holds, and whole entries are removed only
            // while the count is at or above MaxEntries. The loop stops as soon as both limits
            // hold.
            foreach (var old in _entries.Where(p => !Active(p.Value)).OrderBy(p => p.Value.Updated).ToArray())
            {
                if (bytes <= MaxBytes && _entries.Count < MaxEntries) break;
                if (old.Value.Response != null)
                {
                    bytes -= Encoding.UTF8.GetByteCount(old.Value.Response);
                    old.Value.Response = null;
                }
                if (_entries.Count >= MaxEntries) _entries.Remove(old.Key);
            }
        }

        internal bool Reserve(string session, string id, string digest, out string existing)
        {
            lock (_gate)
            {
                Trim();
                // A key that already exists is never reserved again. The same digest returns the
                // recorded status, and a different digest returns REQUEST_ID_CONFLICT.
                if (_entries.TryGetValue(Key(session, id), out var old))
                {
                    existing = old.Digest == digest ? Status(old)
                        : Failure("REQUEST_ID_CONFLICT", "Request ID was already used with different arguments.");
                    return false;
                }
                // The active cap is checked only for new keys, so a busy ledger still answers
                // duplicates.
                if (_entries.Values.Count(Active) >= MaxActive)
                {
                    existing = Failure("SERVER_BUSY", "Too many active requests. This request did not run.");
                    return false;
                }
                _entries[Key(session, id)] = new Entry { Digest = digest };
                existing = null;
                return true;
            }
        }
        internal void Update(string session, string id, string state, string response = null)
        {
            lock (_gate)
            {
                if (!_entries.TryGetValue(Key(session, id), out var e)) return;
                // Passing no response clears any stored one, and the updated timestamp restarts
                // the ten-minute age.
                e.State = state; e.Response = response; e.Updated = DateTime.UtcNow;
                Trim();
            }
        }
        internal string Lookup(string session, string id)
        {
            lock (_gate)
            {
                Trim();
                // A key that was never reserved, or that Trim has removed, reports outcome
                // "unknown" rather than "failed".
                return _entries.TryGetValue(Key(session, id), out var e) ? Status(e)
                    : Failure("REQUEST_UNKNOWN", "Request history is unavailable. Inspect the document; do not replay a write automatically.", "unknown");
            }
        }
        private static string Status(Entry e)
        {
            // When there is no stored response, because none was given or Trim shed it, a status
            // is built here. Only a completed entry reports succeeded, and every other state
            // reports unknown.
            var response = e.Response ?? JsonConvert.SerializeObject(new
            { success = false, code = "REQUEST_STATUS", message = "Request result is not available; do not replay the operation.", request_state = e.State, outcome = Active(e) ? "unknown" : e.State == "completed" ? "succeeded" : "unknown", retained = false });
            return response;
        }
        internal static string Failure(string code, string message, string outcome = "failed") =>
            JsonConvert.SerializeObject(new { success = false, code, message, outcome, retained = false });
        internal static JToken Normalize(JToken token)
        {
            // Properties are sorted ordinally at every depth, so key order doesn't change the
            // digest, while array order is kept. For example, {b:1,a:2} and {a:2,b:1} serialize
            // the same way.
            if (token is JObject o) return new JObject(o.Properties().OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => new JProperty(p.Name, Normalize(p.Value))));
            if (token is JArray a) return new JArray(a.Select(Normalize));
            return token.DeepClone();
        }
        internal static string Digest(JObject request)
        {
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Normalize(request)))));
        }
    }
}
