/*
 * Holds statistics and summaries that Newtonsoft.Json serializes under the snake_case keys named
 * in each JsonProperty attribute. Every collection starts empty, so a freshly built instance
 * writes {} or [] for it rather than null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RhinoElnerio.AI
{
    public class ClientStatsPayload
    {
        [JsonProperty("plugin_version")]
        public string PluginVersion { get; set; }

        [JsonProperty("rhino_version")]
        public string RhinoVersion { get; set; }

        /// <summary>
        /// Values are typed as object, so each key can hold any shape the serializer can write.
        /// </summary>
        [JsonProperty("hint_stats")]
        public Dictionary<string, object> HintStats { get; set; } = new Dictionary<string, object>();

        [JsonProperty("skill_stats")]
        public Dictionary<string, object> SkillStats { get; set; } = new Dictionary<string, object>();

        [JsonProperty("correction_summaries")]
        public List<Dictionary<string, object>> CorrectionSummaries { get; set; } = new List<Dictionary<string, object>>();

        [JsonProperty("preference_summaries")]
        public Dictionary<string, object> PreferenceSummaries { get; set; } = new Dictionary<string, object>();

        [JsonProperty("lesson_summaries")]
        public List<Dictionary<string, object>> LessonSummaries { get; set; } = new List<Dictionary<string, object>>();

        [JsonProperty("technique_stats")]
        public Dictionary<string, object> TechniqueStats { get; set; } = new Dictionary<string, object>();
    }
}
