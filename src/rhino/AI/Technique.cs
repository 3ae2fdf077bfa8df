/*
 * Defines plain data classes that Newtonsoft.Json maps to and from JSON, each property bound to an
 * explicit snake_case key through JsonProperty. Technique pre-initializes its lists and most
 * strings, so a document missing those keys still yields empty values instead of null. It nests
 * AntiPattern entries, each a pair of wrong and right text.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// 技法 — 针对特定场景的操作指导单元。
    /// 每个技法包含触发条件、操作规则、反面教材和相关工具。
    /// </summary>
    public class Technique
    {
        [JsonProperty("id")]
        public string Id { get; set; } = "";

        [JsonProperty("name")]
        public string Name { get; set; } = "";

        [JsonProperty("version")]
        public int Version { get; set; } = 1;

        [JsonProperty("category")]
        public string Category { get; set; } = "";

        [JsonProperty("trigger_tools")]
        public List<string> TriggerTools { get; set; } = new List<string>();

        [JsonProperty("trigger_patterns")]
        public List<string> TriggerPatterns { get; set; } = new List<string>();

        [JsonProperty("description")]
        public string Description { get; set; } = "";

        [JsonProperty("rules")]
        public List<string> Rules { get; set; } = new List<string>();

        [JsonProperty("anti_patterns")]
        public List<AntiPattern> AntiPatterns { get; set; } = new List<AntiPattern>();

        [JsonProperty("related_tools")]
        public List<string> RelatedTools { get; set; } = new List<string>();

        [JsonProperty("source")]
        public string Source { get; set; } = "";

        /// <summary>
        /// Starts at 0 when the key is absent, as does FailureCount below.
        /// </summary>
        [JsonProperty("success_count")]
        public int SuccessCount { get; set; }

        [JsonProperty("failure_count")]
        public int FailureCount { get; set; }

        /// <summary>
        /// Unlike the strings above, this and the next two properties have no initializer, so a
        /// missing key leaves them null.
        /// </summary>
        [JsonProperty("deprecated_at")]
        public string DeprecatedAt { get; set; }

        [JsonProperty("supersedes")]
        public string Supersedes { get; set; }

        [JsonProperty("min_plugin_version")]
        public string MinPluginVersion { get; set; }

        /// <summary>域名分类：solid / curve / subd / mesh。为空时按 category 兜底匹配。</summary>
        [JsonProperty("domain")]
        public string Domain { get; set; }

        /// <summary>
        /// An int, so an absent key reads as 0.
        /// </summary>
        [JsonProperty("quality_tier")]
        public int QualityTier { get; set; }

        [JsonProperty("depends_on")]
        public List<string> DependsOn { get; set; } = new List<string>();

        [JsonProperty("conflicts_with")]
        public List<string> ConflictsWith { get; set; } = new List<string>();
    }

    /// <summary>
    /// 反面教材 — 技法中应避免的错误做法及其正确替代方案
    /// </summary>
    public class AntiPattern
    {
        /// <summary>
        /// Both strings start empty, so an entry missing either key keeps an empty string there.
        /// </summary>
        [JsonProperty("wrong")]
        public string Wrong { get; set; } = "";

        [JsonProperty("right")]
        public string Right { get; set; } = "";
    }
}
