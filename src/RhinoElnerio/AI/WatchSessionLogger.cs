/*
 * Records one session as a timestamped list of typed entries and writes them, with the session id
 * and start and end times, as a single JSON document in a sessions folder under application data.
 * Logging calls only take effect between Start and Stop; before Start or after Stop they are
 * ignored. The file is rewritten in full on every twentieth entry and on Stop, which Dispose
 * calls, so up to nineteen newer entries live only in memory until then. The session id is the UTC
 * time of construction to the second, and it names the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Rhino;
using Rhino.Display;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Structured JSON logger for each Watch session.
    /// Captures all activity observations, questions, and insights
    /// to {ApplicationData}/RhinoElnerio/sessions/{session-id}.json
    /// </summary>
    public class WatchSessionLogger : IDisposable
    {
        private readonly string _sessionId;
        private readonly string _filePath;
        private readonly List<SessionEntry> _entries = new List<SessionEntry>();
        private readonly object _lock = new object();
        private DateTime _startTime;
        private bool _isActive;

        public string SessionId => _sessionId;
        public bool IsActive => _isActive;

        /// <summary>
        /// The folder is created here, even if Start is never called.
        /// </summary>
        public WatchSessionLogger()
        {
            _sessionId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RhinoElnerio", "sessions");
            Directory.CreateDirectory(dir);
            _filePath = Path.Combine(dir, _sessionId + ".json");
        }

        /// <summary>
        /// Start does not clear entries, so a restarted logger keeps appending to the same list and
        /// the next write replaces the file.
        /// </summary>
        public void Start()
        {
            _isActive = true;
            _startTime = DateTime.UtcNow;
            RhinoApp.WriteLine($"[Rhino Elnerio] Session logging started: {_sessionId}");
        }

        public void Stop()
        {
            // A second Stop, such as Dispose after an explicit Stop, neither rewrites the file nor
            // prints again.
            if (!_isActive) return;
            _isActive = false;
            WriteToDisk();
            // Printed even when the write failed silently.
            RhinoApp.WriteLine($"[Rhino Elnerio] Session saved: {_filePath}");
        }

        public void LogActivity(string summary, int activityCount)
        {
            if (!_isActive) return;
            Add(new SessionEntry
            {
                Type = "activity",
                Content = summary,
                Metadata = new Dictionary<string, object> { ["activity_count"] = activityCount }
            });
        }

        public void LogObservation(string text)
        {
            if (!_isActive) return;
            Add(new SessionEntry { Type = "observation", Content = text });
        }

        public void LogQuestion(string question)
        {
            if (!_isActive) return;
            Add(new SessionEntry { Type = "question", Content = question });
        }

        public void LogAnswer(string answer)
        {
            if (!_isActive) return;
            Add(new SessionEntry { Type = "answer", Content = answer });
        }

        /// <summary>
        /// Input and result are kept as object references and are serialized by Json.NET only when
        /// the file is written.
        /// </summary>
        public void LogToolCall(string toolName, object input, object result, bool success)
        {
            if (!_isActive) return;
            Add(new SessionEntry
            {
                Type = "tool_call",
                Content = toolName,
                Metadata = new Dictionary<string, object>
                {
                    ["input"] = input,
                    ["result"] = result,
                    ["success"] = success
                }
            });
        }

        public void LogLesson(string content, string category)
        {
            if (!_isActive) return;
            Add(new SessionEntry
            {
                Type = "lesson",
                Content = content,
                Metadata = new Dictionary<string, object> { ["category"] = category }
            });
        }

        public List<SessionEntry> GetEntries()
        {
            // Copies the list, not the entries.
            lock (_lock) return new List<SessionEntry>(_entries);
        }

        public string FilePath => _filePath;

        private void Add(SessionEntry entry)
        {
            entry.Timestamp = DateTime.UtcNow.ToString("o");
            lock (_lock) { _entries.Add(entry); }

            // Entries 20, 40 and so on trigger a full write; entries 21 to 39 wait in memory.
            if (_entries.Count % 20 == 0)
                WriteToDisk();
        }

        private void WriteToDisk()
        {
            try
            {
                List<SessionEntry> snapshot;
                lock (_lock) { snapshot = new List<SessionEntry>(_entries); }

                // end_time is the time of this write, so a file written mid-session shows the last
                // flush rather than the session end.
                var doc = new
                {
                    session_id = _sessionId,
                    start_time = _startTime.ToString("o"),
                    end_time = DateTime.UtcNow.ToString("o"),
                    entry_count = snapshot.Count,
                    entries = snapshot
                };

                var json = JsonConvert.SerializeObject(doc, Formatting.Indented);
                File.WriteAllText(_filePath, json);
            }
            catch (Exception)
            {
                // Best-effort logging — don't crash the tool for a log failure
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }

    public class SessionEntry
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }

        /// <summary>
        /// Entries without metadata, such as observations, questions and answers, leave out the
        /// key.
        /// </summary>
        [JsonProperty("metadata", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, object> Metadata { get; set; }
    }
}
