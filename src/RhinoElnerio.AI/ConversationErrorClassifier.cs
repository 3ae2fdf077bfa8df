/*
 * Assigns a single failure category and a failure phase to a conversation's list of tool events.
 * It does this with ordered, rule-based checks on the failed events. Classify keeps only the
 * failed events and runs its detectors in a fixed priority order; the first detector that matches
 * decides the label. The detectors match error messages against phrase tables (case-insensitive
 * substring search), group failures by tool name, or compare key parameters. Every member is
 * static and reads only the constant tables, so there is no shared mutable state and no call order
 * to follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace RhinoElnerio.AI
{
    public static class ConversationErrorClassifier
    {
        /// <summary>
        /// Category labels that Classify returns; a null result means there were no failures or no
        /// rule matched.
        /// </summary>
        public const string Precondition = "precondition_fail";
        public const string Hallucination = "hallucination";
        public const string WrongApproach = "wrong_approach";
        public const string IterationLoop = "iteration_loop";
        public const string ContextLoss = "context_loss";
        public const string IntentMismatch = "intent_mismatch";

        /// <summary>
        /// Substrings that mark an error message as a precondition failure; matching is
        /// case-insensitive anywhere in the message.
        /// </summary>
        private static readonly string[] PreconditionPhrases =
        {
            "not a solid",
            "not solid",
            "non-solid",
            "not a closed",
            "no overlap",
            "not overlapping",
            "do not overlap",
            "does not intersect",
            "no intersection",
            "cannot fillet",
            "cannot chamfer",
            "cannot shell",
            "open brep",
            "not planar",
            "prerequisite",
            "precondition"
        };
        private static readonly string[] HallucinationPhrases =
        {
            "unknown tool",
            "not found",
            "no such tool",
            "unrecognized tool",
            "invalid tool",
            "unknown parameter",
            "unrecognized parameter"
        };
        /// <summary>
        /// Substrings that show the model referred to an object id that no longer resolves.
        /// </summary>
        private static readonly string[] ContextLossPhrases =
        {
            "id not found",
            "does not exist",
            "invalid guid",
            "object not found",
            "no object with id",
            "guid not found",
            "could not find object",
            "missing object"
        };

        public static string Classify(List<ConversationToolEvent> toolEvents)
        {
            if (toolEvents == null || toolEvents.Count == 0)
                return null;

            // Every detector below sees only failed events, so successful calls never count toward
            // hits or group sizes.
            var failures = toolEvents.Where(e => !e.Success).ToList();
            if (failures.Count == 0)
                return null;

            // Order decides ties. A failure that matches both the hallucination and context-loss
            // rules is labelled hallucination, and a three-times-repeated call is labelled
            // iteration_loop even if its message also names a precondition.
            if (IsHallucination(failures))
                return Hallucination;
            if (IsContextLoss(failures))
                return ContextLoss;
            if (IsIterationLoop(failures))
                return IterationLoop;
            if (IsPreconditionFail(failures))
                return Precondition;
            if (IsWrongApproach(failures))
                return WrongApproach;

            return null;
        }

        public static string DeriveFailurePhase(List<ConversationToolEvent> events)
        {
            if (events == null || events.Count == 0)
                return null;

            var failures = events.Where(e => !e.Success).ToList();
            if (failures.Count == 0)
                return null;

            // Groups all events, successes included, whose tool name equals (case-sensitively)
            // that of some failure; null names match each other and group under "". A group of at
            // least two calls whose serialized KeyParams differ, e.g. A{x:1} failed then A{x:2},
            // yields parameter_failure.
            var grouped = events.Where(e => failures.Any(f => f.ToolName == e.ToolName)).GroupBy(e => e.ToolName ?? "");
            if (grouped.Any(group =>
                group.Count() >= 2 &&
                group.Select(ev => JsonConvert.SerializeObject(ev.KeyParams ?? new Dictionary<string, object>())).Distinct(StringComparer.Ordinal).Count() > 1))
            {
                return "parameter_failure";
            }

            // Pairs each event with its successor, so two adjacent failures give recovery_failure;
            // the failures.Count check is already implied by such a pair.
            if (events.Zip(events.Skip(1), (first, second) => new { first, second }).Any(pair => !pair.first.Success && !pair.second.Success) && failures.Count >= 2)
                return "recovery_failure";

            return "tool_selection_failure";
        }

        public static bool HasThreeConsecutiveFailures(List<ConversationToolEvent> events)
        {
            int consecutiveFailures = 0;
            // A null list is walked as empty and returns false; a success resets the run, so fail,
            // fail, ok, fail, fail is false.
            foreach (var evt in events ?? new List<ConversationToolEvent>())
            {
                if (evt.Success)
                    consecutiveFailures = 0;
                else
                    consecutiveFailures++;

                if (consecutiveFailures >= 3)
                    return true;
            }

            return false;
        }

        private static bool IsHallucination(List<ConversationToolEvent> failures)
        {
            foreach (var failure in failures)
            {
                var message = failure.ErrorMessage;
                if (string.IsNullOrEmpty(message))
                    continue;

                // "not found" alone is too broad here because context-loss messages use it too, so
                // it counts only when "tool" or "parameter" also appears somewhere in the message.
                if (ContainsAny(message, "unknown tool", "no such tool", "unrecognized tool", "invalid tool", "unknown parameter", "unrecognized parameter"))
                    return true;
                if (ContainsPhrase(message, "not found") && (ContainsPhrase(message, "tool") || ContainsPhrase(message, "parameter")))
                    return true;
            }
            return false;
        }

        private static bool IsContextLoss(List<ConversationToolEvent> failures)
        {
            int contextHits = 0;
            foreach (var failure in failures)
            {
                if (MatchesAnyPhrase(failure.ErrorMessage, ContextLossPhrases))
                    contextHits++;
            }
            // One id-style hit is enough only when there were at most two failures: 1 hit of 2
            // failures is true, 1 hit of 5 is false, and 2 hits of any number are true.
            return contextHits >= 2 || (contextHits >= 1 && failures.Count <= 2);
        }

        private static bool IsIterationLoop(List<ConversationToolEvent> failures)
        {
            // Tool names group case-insensitively here, unlike the ordinal grouping in
            // DeriveFailurePhase.
            var groups = new Dictionary<string, List<ConversationToolEvent>>(StringComparer.OrdinalIgnoreCase);
            foreach (var failure in failures)
            {
                string key = failure.ToolName ?? "";
                if (!groups.TryGetValue(key, out var list))
                {
                    list = new List<ConversationToolEvent>();
                    groups[key] = list;
                }
                list.Add(failure);
            }

            foreach (var kv in groups)
            {
                // The count check here is repeated inside HasSimilarParams, so that method can
                // also be called on its own.
                if (kv.Value.Count >= 3 && HasSimilarParams(kv.Value))
                    return true;
            }
            return false;
        }

        private static bool IsPreconditionFail(List<ConversationToolEvent> failures)
        {
            foreach (var failure in failures)
            {
                if (MatchesAnyPhrase(failure.ErrorMessage, PreconditionPhrases))
                    return true;
            }
            return false;
        }

        private static bool IsWrongApproach(List<ConversationToolEvent> failures)
        {
            var tools = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var failure in failures)
            {
                if (!string.IsNullOrEmpty(failure.ToolName))
                    tools.Add(failure.ToolName);
            }
            // Failing with three or more distinct named tools counts as trying unrelated
            // approaches; events with a null or empty name are ignored.
            return tools.Count >= 3;
        }

        private static bool HasSimilarParams(List<ConversationToolEvent> sameToolFailures)
        {
            if (sameToolFailures.Count < 3)
                return false;

            // When no failure carried parameters, repeated identical bare calls are treated as a
            // loop.
            bool anyWithParams = sameToolFailures.Any(e => e.KeyParams != null && e.KeyParams.Count > 0);
            if (!anyWithParams)
                return true;

            // Counts, for each failure i, the later failures it overlaps with, with i itself
            // counted as 1. The rule needs one event that overlaps at least two later ones. For
            // {r:5},{r:5},{r:6}, i=0 reaches only 2, so the result is false.
            for (int i = 0; i < sameToolFailures.Count; i++)
            {
                int matches = 1;
                for (int j = i + 1; j < sameToolFailures.Count; j++)
                {
                    if (ParamsOverlap(sameToolFailures[i].KeyParams, sameToolFailures[j].KeyParams))
                        matches++;
                }
                if (matches >= 3)
                    return true;
            }

            return false;
        }

        private static bool ParamsOverlap(Dictionary<string, object> a, Dictionary<string, object> b)
        {
            // An event with no parameters never overlaps, so in a mixed group it cannot add to a
            // match count.
            if (a == null || b == null || a.Count == 0 || b.Count == 0)
                return false;

            foreach (var kv in a)
            {
                if (!b.TryGetValue(kv.Key, out var value))
                    continue;

                // Values compare by their ToString text, ignoring case, and a null value becomes
                // "". So a null value and an empty string match, and 5 matches "5". A single
                // shared equal key is enough.
                string left = kv.Value != null ? kv.Value.ToString() : "";
                string right = value != null ? value.ToString() : "";
                if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        private static bool MatchesAnyPhrase(string message, string[] phrases)
        {
            if (string.IsNullOrEmpty(message))
                return false;

            for (int i = 0; i < phrases.Length; i++)
            {
                if (message.IndexOf(phrases[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        private static bool ContainsAny(string message, params string[] phrases)
        {
            return MatchesAnyPhrase(message, phrases);
        }

        private static bool ContainsPhrase(string message, string phrase)
        {
            if (string.IsNullOrEmpty(message))
                return false;

            // Unlike MatchesAnyPhrase, this checks a single phrase, but it uses the same null
            // handling and the same case-insensitive comparison.
            return message.IndexOf(phrase, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
