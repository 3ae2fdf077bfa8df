using System;
using System.Globalization;
using System.Threading;
using Newtonsoft.Json.Linq;
using RhinoElnerio.UI;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Feeds every MCP socket tool call into a SessionTelemetry instance so the
    /// plugin learns from external AI conversations in real time, even while
    /// Rhino stays focused. Analysis runs in the background after an idle
    /// timeout.
    /// </summary>
    public static class McpSessionLearner
    {
        private static readonly SessionTelemetry _telemetry = new SessionTelemetry();
        private static readonly object _lock = new object();
        private static System.Threading.Timer _idleTimer;
        private const int IdleTimeoutMs = 30000; // 30s

        /// <summary>
        /// Record a completed MCP tool call. This should be called for simple tools
        /// too, even if the external AI did not call a skill first.
        /// </summary>
        public static void RecordToolCall(string source, string command, JObject parameters,
            bool success, string errorCode, string errorMessage, long elapsedMs)
        {
            if (!string.Equals(source, "mcp_socket", StringComparison.OrdinalIgnoreCase))
                return;

            try
            {
                var keyParams = SessionTelemetry.ExtractKeyParams(parameters);
                _telemetry.RecordToolCall(
                    command,
                    success,
                    errorMessage,
                    keyParams,
                    null,
                    errorCode,
                    (int)Math.Min(elapsedMs, int.MaxValue)
                );
                ResetIdleTimer();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Flush: run analysis on what we've accumulated so far and reset.
        /// </summary>
        public static void Flush()
        {
            lock (_lock)
            {
                StopIdleTimer();
            }
            RunAnalysis();
        }

        // ── internals ──

        private static void ResetIdleTimer()
        {
            lock (_lock)
            {
                if (_idleTimer != null)
                    _idleTimer.Change(IdleTimeoutMs, Timeout.Infinite);
                else
                    _idleTimer = new System.Threading.Timer(
                        OnIdleTimeout, null, IdleTimeoutMs, Timeout.Infinite);
            }
        }

        private static void StopIdleTimer()
        {
            if (_idleTimer != null)
            {
                _idleTimer.Dispose();
                _idleTimer = null;
            }
        }

        private static void OnIdleTimeout(object state)
        {
            RunAnalysis();
        }

        private static void RunAnalysis()
        {
            try
            {
                int eventCount = _telemetry.EventCount;
                if (eventCount == 0)
                    return;

                _telemetry.AnalyzeAndLearn();
                _telemetry.Clear();

                Rhino.RhinoApp.WriteLine($"[Rhino Elnerio] MCP session learner: analyzed {eventCount} tool events.");

                TryFlushClientStats();

                // Emit feedback-required event so the UI can prompt the user
                try
                {
                    string cid = McpTelemetryBridge.LastConversationId;
                    if (!string.IsNullOrEmpty(cid))
                    {
                        ChatPanel.Active?.ShowMcpFeedbackRequest(cid,
                            $"External session finished — {eventCount} tool call(s).");
                    }
                }
                catch (Exception) { }
            }
            catch (Exception) { }
        }

        // Submit a client stats snapshot at most once an hour when telemetry is enabled.
        private static void TryFlushClientStats()
        {
            try
            {
                var cfg = AIConfig.Load();
                if (cfg == null || !cfg.TelemetryOptIn)
                    return;

                if (DateTime.TryParse(cfg.ClientStatsLastSyncUtc, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime lastSync) &&
                    (DateTime.UtcNow - lastSync).TotalMinutes < 60)
                    return;

                string rhinoVersion = null;
                try { rhinoVersion = Rhino.RhinoApp.Version?.ToString(); } catch { }

                var stats = ClientStatsBuilder.BuildSnapshot(
                    typeof(McpSessionLearner).Assembly.GetName().Version?.ToString(), rhinoVersion);
                using (var client = new TelemetryClient(cfg))
                {
                    client.SubmitClientStats(stats);
                }

                cfg.ClientStatsLastSyncUtc = DateTime.UtcNow.ToString("o");
                cfg.Save();
            }
            catch (Exception) { }
        }
    }
}
