/*
 * Buffers event records as single-line JSON in a concurrent queue and writes them to a per-session
 * JSONL file under application data, either on a two-second timer or on an explicit Flush.
 * Initialize creates the shared Instance. LogToolCall and LogApiError shape their payloads and
 * pass them to LogEvent, which wraps each one with a timestamp, the session id and the event name
 * before queueing it. Dispose records a session_end event, stops the timer, drains the queue one
 * last time and closes the writer; after that, LogEvent and Flush do nothing.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio
{
    /// <summary>
    /// Persistent session logger that writes MCP sessions to JSONL files.
    /// Enables post-hoc debugging and failure analysis.
    ///
    /// Log location: &lt;ApplicationData&gt;/RhinoElnerio/sessions/YYYYMMDD_HHMMSS_&lt;guid&gt;.jsonl
    /// On Windows: %APPDATA%\RhinoElnerio\sessions\YYYYMMDD_HHMMSS_&lt;guid&gt;.jsonl
    ///
    /// Each line is a JSON object with: timestamp, session_id, event, data.
    /// </summary>
    public sealed class SessionLogger : IDisposable
    {
        /// <summary>
        /// Stays null until Initialize runs, so callers must initialize before logging through it.
        /// </summary>
        public static SessionLogger Instance { get; private set; }

        private readonly string _logDir;
        private readonly string _sessionId;
        private readonly string _logPath;
        private StreamWriter _writer;
        private readonly ConcurrentQueue<string> _queue = new ConcurrentQueue<string>();
        private readonly System.Threading.Timer _flushTimer;
        private bool _disposed;

        private SessionLogger()
        {
            _logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RhinoElnerio", "sessions");
            Directory.CreateDirectory(_logDir);
            // The id is the UTC start time in yyyyMMdd_HHmmss form, an underscore, and the first 8
            // hex characters of a dash-free GUID. The suffix keeps two sessions started in the
            // same second from sharing a file name.
            _sessionId = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            _logPath = Path.Combine(_logDir, _sessionId + ".jsonl");

            // With AutoFlush off, lines reach the file only when Flush runs. Until then they stay
            // in the queue or in the writer's buffer.
            _writer = new StreamWriter(_logPath, append: true) { AutoFlush = false };

            // Flush every 2 seconds
            _flushTimer = new System.Threading.Timer(_ => Flush(), null, 2000, 2000);

            // Write session start
            LogEvent("session_start", new
            {
                rhino_version = Rhino.RhinoApp.Version.ToString(),
                plugin_version = typeof(SessionLogger).Assembly.GetName().Version?.ToString(3) ?? "unknown",
                timestamp = DateTime.UtcNow
            });
        }

        /// <summary>
        /// Creates the logger on the first call only. Later calls keep the existing instance and
        /// its file.
        /// </summary>
        public static void Initialize()
        {
            if (Instance == null)
                Instance = new SessionLogger();
        }

        /// <summary>
        /// Log a command call with its result.
        /// </summary>
        public void LogToolCall(string command, JObject parameters, bool success,
            string error, long elapsedMs)
        {
            // Redact code parameters — treat them as sensitive
            var redactedParams = parameters;
            // Redaction applies only to these two commands, and only when a "code" key is present.
            // The parameters are deep-cloned so that the caller's object keeps its real code.
            if (parameters != null && (command == "execute_python" || command == "execute_csharp"))
            {
                if (parameters["code"] != null)
                {
                    redactedParams = (JObject)parameters.DeepClone();
                    redactedParams["code"] = "[redacted]";
                }
            }

            // The parameters are stored as a compact JSON string rather than a nested object, so
            // in the file they appear as an escaped string inside data.
            var entry = new
            {
                command,
                parameters = redactedParams != null ? JsonHelper.ToJson(redactedParams, Formatting.None) : null,
                success,
                error,
                elapsed_ms = elapsedMs,
            };
            LogEvent("tool_call", entry);
        }

        /// <summary>
        /// Log an API error.
        /// </summary>
        public void LogApiError(string provider, string model, string errorMessage, int? statusCode = null)
        {
            LogEvent("api_error", new { provider, model, error = errorMessage, status_code = statusCode });
        }

        /// <summary>
        /// Log a generic event.
        /// </summary>
        public void LogEvent(string eventType, object data)
        {
            // After Dispose, events are dropped without error.
            if (_disposed) return;

            // Anonymous-type property names are used as written, so snake_case names such as
            // elapsed_ms appear unchanged in the output.
            var jObj = new JObject
            {
                ["timestamp"] = DateTime.UtcNow.ToString("o"),
                ["session_id"] = _sessionId,
                ["event"] = eventType,
                ["data"] = JToken.FromObject(data)
            };

            // The record is serialized at enqueue time, so the queued line reflects the data as it
            // was when logged, not when flushed.
            _queue.Enqueue(JsonHelper.ToJson(jObj, Formatting.None));
        }

        /// <summary>
        /// Flush queued entries to disk.
        /// </summary>
        public void Flush()
        {
            // Returns early once disposed or after Dispose has released the writer.
            if (_disposed || _writer == null) return;
            try
            {
                // Drains everything in the queue, including entries enqueued while this loop runs.
                while (_queue.TryDequeue(out var line))
                    _writer.WriteLine(line);
                _writer.Flush();
            }
            catch (Exception)
            {
                // Best-effort, don't crash the logger
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Logged before _disposed is set, so that LogEvent still accepts it, and before the
            // final Flush, so that it reaches the file.
            LogEvent("session_end", new { timestamp = DateTime.UtcNow });
            // Disposing the timer first stops further flushes from being scheduled.
            _flushTimer?.Dispose();
            Flush();
            // Set before the writer is closed, so any later Flush or LogEvent returns early
            // instead of touching it.
            _disposed = true;
            _writer?.Dispose();
            _writer = null;
        }

        public string LogPath => _logPath;
        public string LogDirectory => _logDir;
    }
}
