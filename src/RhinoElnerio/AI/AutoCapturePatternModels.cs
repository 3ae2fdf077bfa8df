using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// A candidate pattern detected from session analysis.
    /// Tracks recurring recovery, ordering and parameter patterns.
    /// </summary>
    public class CandidatePattern
    {
        /// <summary>e.g., "recovery_zoom_extents_parameter_out_of_range_set_active_viewport"</summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>"recovery" | "ordering" | "parameter"</summary>
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>The tool that failed (e.g., "zoom_extents")</summary>
        [JsonProperty("trigger_tool")]
        public string TriggerTool { get; set; }

        /// <summary>The error category (e.g., "parameter_out_of_range")</summary>
        [JsonProperty("trigger_error")]
        public string TriggerError { get; set; }

        /// <summary>The tool that succeeded after the failure (e.g., "set_active_viewport")</summary>
        [JsonProperty("recovery_tool")]
        public string RecoveryTool { get; set; }

        /// <summary>Description of the recovery action sequence</summary>
        [JsonProperty("recovery_action")]
        public string RecoveryAction { get; set; }

        /// <summary>How many times this pattern was seen</summary>
        [JsonProperty("occurrence_count")]
        public int OccurrenceCount { get; set; }

        /// <summary>How many of those occurrences were successful</summary>
        [JsonProperty("success_count")]
        public int SuccessCount { get; set; }

        /// <summary>SuccessCount / OccurrenceCount - computed property</summary>
        [JsonIgnore]
        public float Confidence => OccurrenceCount > 0 ? (float)SuccessCount / OccurrenceCount : 0;

        /// <summary>When this pattern was first seen</summary>
        [JsonProperty("first_seen")]
        public DateTime FirstSeen { get; set; }

        /// <summary>When this pattern was last seen</summary>
        [JsonProperty("last_seen")]
        public DateTime LastSeen { get; set; }

        /// <summary>Whether this has been promoted to CorrectionStore as a correction</summary>
        [JsonProperty("promoted")]
        public bool Promoted { get; set; }

        /// <summary>When this was promoted (for daily rate limiting)</summary>
        [JsonProperty("promoted_date")]
        public DateTime? PromotedDate { get; set; }
    }

    /// <summary>
    /// Persistent storage for candidate patterns.
    /// Written to %APPDATA%/RhinoElnerio/auto_patterns.json.
    /// </summary>
    public class PatternStore
    {
        [JsonProperty("patterns")]
        public List<CandidatePattern> Patterns { get; set; } = new List<CandidatePattern>();
    }

    /// <summary>
    /// Aggregated statistics for the diagnostics panel.
    /// </summary>
    public class AutoCaptureStats
    {
        public int TotalPatterns { get; set; }
        public int PromotedPatterns { get; set; }
        public int RecoveryPatterns { get; set; }
        public int OrderingPatterns { get; set; }
        public int ParameterPatterns { get; set; }
        public int HighConfidenceCount { get; set; }
        public int PromotionsToday { get; set; }
    }
}
