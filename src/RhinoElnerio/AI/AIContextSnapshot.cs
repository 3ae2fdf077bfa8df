using System.Collections.Generic;

namespace RhinoElnerio.AI
{
    public class AIContextSnapshot
    {
        public string ContextInjected { get; set; }
        public string MatchedSkill { get; set; }

        /// <summary>
        /// Tool names the matched skill recipe expects the AI to call.
        /// </summary>
        public List<string> MatchedSkillExpectedTools { get; set; }

        /// <summary>
        /// Stable IDs of technique entries whose trigger keywords matched
        /// the user's prompt.
        /// </summary>
        public List<string> MatchedTechniques { get; set; }
        public List<string> MatchedRecipes { get; set; }
        public int ObjectCount { get; set; }
        public int LayerCount { get; set; }
        public int LessonCount { get; set; }
        public int ProjectNoteCount { get; set; }

        /// <summary>
        /// Mode attribution, kept as a string.
        /// </summary>
        public string Mode { get; set; }

        /// <summary>
        /// Context-section token budget for this turn.
        /// </summary>
        public int ContextTokenBudget { get; set; }

        /// <summary>
        /// Estimate of how many tokens the injected context used for this turn.
        /// </summary>
        public int InjectedTokenEstimate { get; set; }

        /// <summary>
        /// IDs of injected correction entries that matched on this turn.
        /// </summary>
        public List<string> MatchedCorrectionIds { get; set; }
    }
}
