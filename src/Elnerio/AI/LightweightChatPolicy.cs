/*
 * Decides whether a message is plain small talk. Only a message with no history, no image and mode
 * "chat" can qualify, and its normalized text must match one of a fixed set of greeting or thanks
 * phrases.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RhinoElnerio.AI
{
    internal static class LightweightChatPolicy
    {
        private static readonly HashSet<string> SmallTalk = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "hi", "hello", "hey", "hi there", "hello there", "good morning",
            "good afternoon", "good evening", "thanks", "thank you",
            "thank you very much", "test", "ping"
        };

        internal static bool CanUse(string message, bool hasHistory, bool hasImage, string mode)
        {
            if (hasHistory || hasImage || mode != "chat"
                || string.IsNullOrWhiteSpace(message)) return false;
            // Collapses whitespace runs and strips trailing punctuation. For example, "  Hello
            // there!! " becomes "Hello there", which then matches case-insensitively; the final
            // TrimEnd drops a space left before punctuation, as in "thanks !".
            string normalized = Regex.Replace(message.Trim(), @"\s+", " ")
                .TrimEnd('.', '!', '?').TrimEnd();
            return SmallTalk.Contains(normalized);
        }
    }
}
