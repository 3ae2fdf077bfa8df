/*
 * Keeps user-taught lessons in a JSON file under the roaming application data folder, with an
 * in-memory list loaded lazily on first use by any public method and then reused. Save and Delete
 * change the list and rewrite the whole file under one lock. Match scores stored lessons against a
 * context string, bumps the use count of the winners and queues a background write.
 * FormatForContext turns the matched lessons into text lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// One stored lesson; the JsonProperty names fix the snake_case keys used in lessons.json, and
    /// CreatedAt holds a round-trip "o" UTC timestamp string.
    /// </summary>
    public class Lesson
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("trigger")]
        public string Trigger { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("tags")]
        public string[] Tags { get; set; }

        [JsonProperty("created_at")]
        public string CreatedAt { get; set; }

        [JsonProperty("used_count")]
        public int UsedCount { get; set; }
    }

    /// <summary>
    /// Persistent storage for user-taught lessons and corrections.
    /// Keyword-matches relevant lessons into AI context on every turn.
    /// </summary>
    public static class LessonStore
    {
        private static readonly string LessonsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RhinoElnerio", "lessons.json");

        private static readonly object _lock = new object();
        /// <summary>
        /// Null until the first load; every access goes through _lock, and the whole list is
        /// written back after each change.
        /// </summary>
        private static List<Lesson> _cache;

        public static List<Lesson> GetAll()
        {
            lock (_lock)
            {
                if (_cache == null) _cache = LoadFromDisk();
                // Copies only the list, so callers get the same Lesson objects the cache holds,
                // and changes to their fields reach the cache.
                return new List<Lesson>(_cache);
            }
        }

        public static Lesson Save(string category, string trigger, string lesson, string[] tags = null)
        {
            lock (_lock)
            {
                if (_cache == null) _cache = LoadFromDisk();

                // The id is the first 8 hex characters of a new GUID; null trigger or content
                // becomes an empty string, and null tags become an empty array.
                var entry = new Lesson
                {
                    Id = Guid.NewGuid().ToString("N").Substring(0, 8),
                    Category = NormalizeCategory(category),
                    Trigger = trigger?.Trim() ?? "",
                    Content = lesson?.Trim() ?? "",
                    Tags = tags ?? new string[0],
                    CreatedAt = DateTime.UtcNow.ToString("o"),
                    UsedCount = 0
                };

                _cache.Add(entry);
                WriteToDisk(_cache);

                Rhino.RhinoApp.WriteLine($"[Rhino Elnerio] Lesson saved: \"{Truncate(entry.Content, 60)}\"");
                return entry;
            }
        }

        public static bool Delete(string id)
        {
            lock (_lock)
            {
                if (_cache == null) _cache = LoadFromDisk();
                // Removes only the first lesson with that id and returns false when none matches,
                // without touching the file.
                int index = _cache.FindIndex(l => l.Id == id);
                if (index < 0) return false;
                _cache.RemoveAt(index);
                WriteToDisk(_cache);
                return true;
            }
        }

        /// <summary>
        /// Keyword match: find lessons relevant to the current context.
        /// Returns up to maxResults lessons sorted by relevance.
        /// </summary>
        public static List<Lesson> Match(string context, int maxResults = 5)
        {
            var all = GetAll();
            if (all.Count == 0 || string.IsNullOrWhiteSpace(context))
                return new List<Lesson>();

            string lower = context.ToLowerInvariant();

            var scored = all
                .Select(l =>
                {
                    // Each tag found in the context adds 3, a trigger found adds 2, and each of
                    // the first five content words longer than four characters adds 1. For context
                    // "fillet edges radius", tags ["fillet"], trigger "radius" and content "check
                    // radius before filleting", the score is 3+2+1 = 6.
                    int score = 0;

                    // Tag match (strongest signal)
                    foreach (var tag in l.Tags)
                        if (lower.Contains(tag.ToLowerInvariant()))
                            score += 3;

                    // Trigger keyword match
                    if (!string.IsNullOrEmpty(l.Trigger) &&
                        lower.Contains(l.Trigger.ToLowerInvariant()))
                        score += 2;

                    // Content keyword overlap (weaker)
                    foreach (var word in l.Content.ToLowerInvariant()
                        .Split(' ')
                        .Where(w => w.Length > 4)
                        .Take(5))
                    {
                        if (lower.Contains(word))
                            score++;
                    }

                    return new { Lesson = l, Score = score };
                })
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .Take(maxResults)
                .ToList();

            // Track usage
            if (scored.Count > 0)
            {
                // UsedCount is raised on the shared cached objects, so the cache changes even
                // before the file is written.
                lock (_lock)
                {
                    foreach (var s in scored)
                        s.Lesson.UsedCount++;
                }
                // Fire-and-forget disk update
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // The write runs later on a pool thread and saves the whole cache as it stands
                    // at that moment, including any changes made in between.
                    lock (_lock) { WriteToDisk(_cache); }
                });
            }

            return scored.Select(x => x.Lesson).ToList();
        }

        /// <summary>
        /// Format matched lessons for injection into chat context.
        /// </summary>
        public static string FormatForContext(List<Lesson> lessons)
        {
            if (lessons == null || lessons.Count == 0) return "";

            var lines = new List<string>();
            // The leading newline sets the block apart from text it is appended to; each lesson
            // line is indented by two spaces.
            lines.Add("\n[Learned lessons from user feedback:]");
            foreach (var l in lessons)
            {
                // "correction" becomes IMPORTANT, "preference" PREFERENCE, "pattern" PATTERN, and
                // any other category TIP.
                string tag = l.Category == "correction" ? "IMPORTANT" :
                             l.Category == "preference" ? "PREFERENCE" :
                             l.Category == "pattern" ? "PATTERN" : "TIP";
                lines.Add($"  {tag}: {l.Content}");
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// A missing file or a JSON "null" gives an empty list; a file that cannot be read or
        /// parsed also gives an empty list.
        /// </summary>
        private static List<Lesson> LoadFromDisk()
        {
            try
            {
                if (File.Exists(LessonsPath))
                {
                    var json = File.ReadAllText(LessonsPath);
                    return JsonConvert.DeserializeObject<List<Lesson>>(json) ?? new List<Lesson>();
                }
            }
            catch (Exception)
            {
                try
                {
                    // A timestamped copy is kept because the cache then starts empty, and the next
                    // write replaces the original file.
                    string backupPath = LessonsPath + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".bak";
                    File.Copy(LessonsPath, backupPath, false);
                    Rhino.RhinoApp.WriteLine($"[Rhino Elnerio] Could not read lessons file; a copy was kept at \"{backupPath}\"");
                }
                catch (Exception) { }
            }
            return new List<Lesson>();
        }

        private static void WriteToDisk(List<Lesson> lessons)
        {
            try
            {
                // Errors are swallowed, so the cache can hold changes that never reached the file.
                Directory.CreateDirectory(Path.GetDirectoryName(LessonsPath));
                var json = JsonConvert.SerializeObject(lessons, Formatting.Indented);
                FileUtils.AtomicWrite(LessonsPath, json);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Case and surrounding spaces are ignored, and blank or unknown categories fall back to
        /// "tip".
        /// </summary>
        private static string NormalizeCategory(string cat)
        {
            if (string.IsNullOrWhiteSpace(cat)) return "tip";
            switch (cat.Trim().ToLowerInvariant())
            {
                case "correction": return "correction";
                case "tip": return "tip";
                case "preference": return "preference";
                case "pattern": return "pattern";
                default: return "tip";
            }
        }

        /// <summary>
        /// A 100-character string with max 60 becomes its first 60 characters plus "...", 63 in
        /// all.
        /// </summary>
        private static string Truncate(string s, int max) =>
            string.IsNullOrEmpty(s) || s.Length <= max ? s : s.Substring(0, max) + "...";
    }
}
