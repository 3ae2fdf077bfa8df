/*
 * Remembers a short summary of the last session for each document path, stored as one JSON file
 * per path in a doc_memory folder under application data. SaveSession stamps the time and writes
 * the file. LoadSession reads it back unless it is more than 30 days old, and FormatForContext
 * turns the loaded session into a one-line bracketed note. Files are named by a hash of the
 * lowercased path, and file and parse errors are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace RhinoElnerio.AI
{
    public class DocumentSession
    {
        [JsonProperty("document_name")]
        public string DocumentName { get; set; }
        [JsonProperty("last_skill_used")]
        public string LastSkillUsed { get; set; }
        [JsonProperty("tools_used")]
        public List<string> ToolsUsed { get; set; }
        [JsonProperty("objects_created")]
        public int ObjectsCreated { get; set; }
        [JsonProperty("rating")]
        public int Rating { get; set; }
        [JsonProperty("user_feedback")]
        public string UserFeedback { get; set; }
        [JsonProperty("last_session_utc")]
        public DateTime LastSessionUtc { get; set; }
        [JsonProperty("preferred_params")]
        public Dictionary<string, double> PreferredParams { get; set; }
    }

    public static class DocumentMemory
    {
        private static readonly string MemoryDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RhinoElnerio", "doc_memory");

        public static void SaveSession(string docPath, DocumentSession session)
        {
            // Blank paths are ignored; the write replaces any earlier file for the same path, and
            // LastSessionUtc is set on the caller's own object.
            if (string.IsNullOrWhiteSpace(docPath)) return;
            try
            {
                Directory.CreateDirectory(MemoryDir);
                string docHash = ComputeDocKey(docPath);
                string path = Path.Combine(MemoryDir, docHash + ".json");
                session.LastSessionUtc = DateTime.UtcNow;
                string json = JsonConvert.SerializeObject(session, Formatting.Indented);
                File.WriteAllText(path, json);
            }
            catch (Exception) { }
        }

        public static DocumentSession LoadSession(string docPath)
        {
            if (string.IsNullOrWhiteSpace(docPath)) return null;
            try
            {
                string docHash = ComputeDocKey(docPath);
                string path = Path.Combine(MemoryDir, docHash + ".json");
                if (!File.Exists(path)) return null;

                string json = File.ReadAllText(path);
                var session = JsonConvert.DeserializeObject<DocumentSession>(json);
                if (session != null)
                {
                    double age = (DateTime.UtcNow - session.LastSessionUtc).TotalDays;
                    // A session older than 30 days counts as absent, but its file is left in
                    // place; a missing file or any error also returns null.
                    if (age > 30) return null;
                }
                return session;
            }
            catch (Exception) { return null; }
        }

        public static string FormatForContext(string docPath)
        {
            var session = LoadSession(docPath);
            if (session == null) return null;

            var sb = new System.Text.StringBuilder();
            sb.Append("[Previous session");
            // The date appears only when it is set, as an abbreviated month and day in the current
            // culture.
            if (session.LastSessionUtc != default)
                sb.Append($" ({session.LastSessionUtc:MMM d})");
            sb.Append(": ");

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(session.LastSkillUsed))
                parts.Add("used " + session.LastSkillUsed);
            if (session.ObjectsCreated > 0)
                parts.Add($"created {session.ObjectsCreated} objects");
            if (session.Rating > 0)
                parts.Add($"rated {session.Rating}/5");
            if (session.ToolsUsed != null && session.ToolsUsed.Count > 0)
                parts.Add("tools: " + string.Join(", ", session.ToolsUsed));
            if (session.PreferredParams != null && session.PreferredParams.Count > 0)
            {
                var paramParts = new List<string>();
                foreach (var kv in session.PreferredParams)
                    paramParts.Add($"{kv.Key}={kv.Value}");
                parts.Add("prefs: " + string.Join(", ", paramParts));
            }

            // When no detail field has content, this returns null even though a session exists, so
            // no empty bracket is produced.
            if (parts.Count == 0) return null;
            sb.Append(string.Join(", ", parts));
            sb.Append("]");
            return sb.ToString();
        }

        private static string ComputeDocKey(string docPath)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(docPath.ToLowerInvariant()));
                var sb = new System.Text.StringBuilder();
                // Lowercasing makes paths that differ only in case share a key; only the first 16
                // of the 32 hash bytes are kept, which gives a 32-character hex file name.
                for (int i = 0; i < 16; i++) sb.Append(bytes[i].ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
