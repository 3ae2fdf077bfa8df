/*
 * Loads modeling techniques from JSON in three sources, keeps one active entry per id, and ranks
 * the entries against a user message, tool names or domain hints so that a short text block can be
 * built for a context. Initialize builds the shared static list under one lock, and each reader
 * calls it lazily when the list is still null. Success and failure counts are kept in a separate
 * stats file in AppData. That file is read after filtering and rewritten whenever UpdateStats
 * changes a count. SaveUserTechnique writes into the same user folder that loading reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Rhino;

namespace RhinoElnerio.AI
{
    public static class TechniqueStore
    {
        /// <summary>
        /// Null until the first Initialize, and each reader checks for that. After Initialize it
        /// holds only active entries, but SaveUserTechnique can add entries later without
        /// refiltering.
        /// </summary>
        private static List<Technique> _techniques;
        /// <summary>
        /// Guards _techniques. C# locks are reentrant, so GetAll and the other readers can call
        /// Initialize while they already hold this lock.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Environment variable naming a folder whose subfolder is used only when neither
        /// assembly-relative resource folder exists.
        /// </summary>
        private const string ResourceDirOverrideEnv = "RHINO_ELNERIO_RESOURCE_DIR";

        // 域名 → 技法分类映射（用户输入域名时，匹配所有可能的技法分类）
        private static readonly Dictionary<string, string[]> _domainToCategoryMap = new Dictionary<string, string[]>
        {
            { "solid",  new[] { "boolean", "fillet", "shell", "sweep", "revolve", "loft", "extrude", "array" } },
            { "curve",  new[] { "curve", "sweep", "revolve", "loft", "extrude" } },
            { "subd",   new[] { "subd" } },
            { "mesh",   new[] { "mesh" } },
        };

        /// <summary>
        /// Rebuilds the list from scratch on each call, so in-memory changes that are not on disk
        /// are dropped. The order matters: built-ins first, then user files (skipped when the id is
        /// already present), then remote entries that replace by id, then filtering, and stats last
        /// so counts attach only to surviving entries.
        /// </summary>
        public static void Initialize()
        {
            lock (_lock)
            {
                _techniques = new List<Technique>();
                LoadBuiltIn();
                LoadUserTechniques();
                MergeRemoteTechniques();
                // Deduplication and deprecation run after all sources are merged, so versions from
                // different sources compete with each other.
                _techniques = FilterActiveOnly(_techniques);
                LoadBuiltInStats();
                RhinoApp.WriteLine(string.Format("[Rhino Elnerio] Loaded {0} techniques.", _techniques.Count));
            }
        }

        public static List<Technique> GetAll()
        {
            lock (_lock)
            {
                if (_techniques == null)
                {
                    Initialize();
                }
                // Returns a new list so callers can enumerate it without the lock. The Technique
                // objects are shared, so later count changes show through.
                return new List<Technique>(_techniques);
            }
        }

        public static Technique GetById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // The id comparison is case-insensitive, unlike UpdateStats and SaveUserTechnique,
            // which compare ids exactly. The first match in load order wins.
            return GetAll().Find(t =>
                string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Scores each technique against the lowercased message and the current tool names, then
        /// returns at most three. A blank message returns an empty list even when tools are given.
        /// </summary>
        public static List<Technique> Match(string userMessage, IEnumerable<string> toolNames = null)
        {
            if (string.IsNullOrWhiteSpace(userMessage))
            {
                return new List<Technique>();
            }

            var all = GetAll();
            if (all.Count == 0) return new List<Technique>();

            var lower = userMessage.ToLowerInvariant();
            // Tool names are compared with the default case-sensitive string comparer.
            var tools = toolNames != null
                ? new HashSet<string>(toolNames)
                : new HashSet<string>();

            // OrderByDescending is stable, so techniques with equal scores keep their load order.
            var ranked = all
                .Select(t =>
                {
                    int score = 0;
                    if (t.TriggerPatterns != null)
                    {
                        foreach (var pat in t.TriggerPatterns)
                        {
                            // Substring match: each pattern found adds 2, no matter how often it
                            // occurs in the message.
                            if (lower.Contains(pat.ToLowerInvariant()))
                            {
                                score += 2;
                            }
                        }
                    }
                    if (t.TriggerTools != null && tools.Count > 0)
                    {
                        foreach (var tool in t.TriggerTools)
                        {
                            // Each matching tool adds 3, so one tool hit outweighs one pattern
                            // hit.
                            if (tools.Contains(tool))
                            {
                                score += 3;
                            }
                        }
                    }
                    // The category name appearing anywhere in the message adds a single point.
                    if (!string.IsNullOrEmpty(t.Category) && lower.Contains(t.Category.ToLowerInvariant()))
                    {
                        score += 1;
                    }

                    int total = t.SuccessCount + t.FailureCount;
                    // The penalty applies only after at least five recorded uses when failures
                    // exceed half, using integer division. For 3 successes and 4 failures the
                    // total is 7 and 7/2 = 3; since 4 > 3, a score of 3 drops to 1, and a score of
                    // 2 drops to 0 and is then filtered out.
                    if (total >= 5 && t.FailureCount > total / 2)
                        score = Math.Max(0, score - 2);

                    return new { Technique = t, Score = score };
                })
                .Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .ToList();

            // Dependencies are checked against every technique that scored, before conflict
            // removal. A kept technique can therefore depend on one that is dropped later for a
            // conflict.
            var matchedIds = new HashSet<string>(ranked.Select(x => x.Technique.Id));
            // A null or empty DependsOn always passes; otherwise each listed id must have scored
            // above zero.
            ranked = ranked.Where(x =>
                x.Technique.DependsOn == null || x.Technique.DependsOn.Count == 0 ||
                x.Technique.DependsOn.All(dep => matchedIds.Contains(dep))).ToList();

            // Greedy pass from the highest score down: each surviving entry removes every
            // lower-ranked entry that it lists or that lists it. If A (score 5) and B (score 3)
            // conflict, B goes. Entries already removed do not remove others.
            var toRemove = new HashSet<string>();
            for (int i = 0; i < ranked.Count; i++)
            {
                if (toRemove.Contains(ranked[i].Technique.Id)) continue;
                var conflicts = ranked[i].Technique.ConflictsWith;
                if (conflicts == null || conflicts.Count == 0) continue;
                for (int j = i + 1; j < ranked.Count; j++)
                {
                    if (toRemove.Contains(ranked[j].Technique.Id)) continue;
                    if (conflicts.Contains(ranked[j].Technique.Id) ||
                        (ranked[j].Technique.ConflictsWith != null &&
                         ranked[j].Technique.ConflictsWith.Contains(ranked[i].Technique.Id)))
                        toRemove.Add(ranked[j].Technique.Id);
                }
            }
            if (toRemove.Count > 0)
                ranked = ranked.Where(x => !toRemove.Contains(x.Technique.Id)).ToList();

            // The cap of three is applied only after the dependency and conflict filtering.
            return ranked
                .Select(x => x.Technique)
                .Take(3)
                .ToList();
        }

        /// <summary>
        /// No scoring: returns the first two techniques in load order whose TriggerTools contain
        /// the name.
        /// </summary>
        public static List<Technique> MatchByTool(string toolName)
        {
            return GetAll()
                .Where(t => t.TriggerTools != null && t.TriggerTools.Contains(toolName))
                .Take(2)
                .ToList();
        }

        /// <summary>
        /// Expands the domain hints through the map, then returns up to three techniques, in load
        /// order, whose domain or category is in the expanded set.
        /// </summary>
        public static List<Technique> MatchByDomain(List<string> domainHints)
        {
            if (domainHints == null || domainHints.Count == 0)
            {
                return new List<Technique>();
            }

            // 展开域名提示为分类匹配集合
            var categoryMatchSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var hint in domainHints)
            {
                // Each hint is lowercased and kept itself. For example, "solid" yields solid plus
                // boolean, fillet, shell, sweep, revolve, loft, extrude and array, while an
                // unmapped hint such as "render" matches only itself.
                var lower = hint.ToLowerInvariant();
                // 域名本身也可以作为分类匹配
                categoryMatchSet.Add(lower);
                if (_domainToCategoryMap.TryGetValue(lower, out var categories))
                {
                    foreach (var cat in categories)
                    {
                        categoryMatchSet.Add(cat);
                    }
                }
            }

            var result = new List<Technique>();
            // Reads the shared list directly while holding the lock, instead of taking a copy
            // through GetAll.
            lock (_lock)
            {
                if (_techniques == null) Initialize();
                foreach (var t in _techniques)
                {
                    // 优先匹配 domain 字段
                    if (!string.IsNullOrWhiteSpace(t.Domain) &&
                        categoryMatchSet.Contains(t.Domain.ToLowerInvariant()))
                    {
                        result.Add(t);
                    }
                    // 其次匹配 category 字段
                    else if (!string.IsNullOrWhiteSpace(t.Category))
                    {
                        // Category is checked when Domain is blank or did not match. So a
                        // technique with domain "mesh" and category "fillet" still matches the
                        // hint "solid".
                        var catLower = t.Category.ToLowerInvariant();
                        if (categoryMatchSet.Contains(catLower))
                        {
                            result.Add(t);
                        }
                    }
                }
            }
            // The loop collects every match; only the first three are returned.
            return result.Take(3).ToList();
        }

        /// <summary>
        /// 按 id 去重，保留版本号最大的条目；过滤掉被 supersedes 的或已废弃（deprecated_at 非空）的旧条目。
        /// </summary>
        private static List<Technique> FilterActiveOnly(List<Technique> techniques)
        {
            // Entries without an id are dropped. When two entries share an id and a Version, the
            // first one loaded wins.
            var deduped = new Dictionary<string, Technique>();
            foreach (var t in techniques)
            {
                if (string.IsNullOrEmpty(t.Id)) continue;
                if (deduped.TryGetValue(t.Id, out var existing))
                {
                    if (t.Version > existing.Version)
                        deduped[t.Id] = t;
                }
                else
                {
                    deduped[t.Id] = t;
                }
            }
            var deprecated = new HashSet<string>();
            foreach (var kvp in deduped)
            {
                if (!string.IsNullOrEmpty(kvp.Value.DeprecatedAt))
                    deprecated.Add(kvp.Key);
            }
            foreach (var kvp in deduped)
            {
                // Only non-deprecated entries can retire others. If A supersedes B, B is dropped
                // even when B has the higher version, and a deprecated A supersedes nothing.
                if (!string.IsNullOrEmpty(kvp.Value.Supersedes) && !deprecated.Contains(kvp.Key))
                    deprecated.Add(kvp.Value.Supersedes);
            }
            // A Supersedes value naming an id that is not present has no effect.
            return deduped.Values.Where(t => !deprecated.Contains(t.Id)).ToList();
        }

        /// <summary>
        /// Each technique starts on a new line with a header, followed by its rules numbered on one
        /// line and at most two anti-patterns. For rules ["a","b"] the line is "Rules: (1) a (2)
        /// b". Null or empty input gives an empty string.
        /// </summary>
        public static string FormatForContext(List<Technique> techniques)
        {
            if (techniques == null || techniques.Count == 0)
            {
                return "";
            }

            var sections = new List<string>();
            foreach (var t in techniques)
            {
                var lines = new List<string> { $"\n[TECHNIQUE: {t.Name}]" };

                if (t.Rules != null && t.Rules.Count > 0)
                {
                    var rules = string.Join(" ", t.Rules.Select((r, i) => $"({i + 1}) {r}"));
                    lines.Add($"Rules: {rules}");
                }

                if (t.AntiPatterns != null && t.AntiPatterns.Count > 0)
                {
                    foreach (var a in t.AntiPatterns.Take(2))
                    {
                        lines.Add($"Avoid: {a.Wrong} -- instead {a.Right}");
                    }
                }

                sections.Add(string.Join("\n", lines));
            }

            // Sections are joined with no separator because each one already begins with a
            // newline.
            return string.Join("", sections);
        }

        /// <summary>
        /// Adds one success or one failure for each listed id, matching either Id or Name exactly;
        /// unknown ids are ignored. A repeated id is counted twice. The stats file is written only
        /// when a count changed.
        /// </summary>
        public static void UpdateStats(List<string> techniqueIds, bool conversationSuccess)
        {
            if (techniqueIds == null || techniqueIds.Count == 0)
            {
                return;
            }

            lock (_lock)
            {
                if (_techniques == null) Initialize();
                bool changed = false;
                foreach (var id in techniqueIds)
                {
                    // Only the first technique in list order that matches is updated.
                    var tech = _techniques.FirstOrDefault(t => t.Id == id || t.Name == id);
                    if (tech != null)
                    {
                        if (conversationSuccess)
                            tech.SuccessCount++;
                        else
                            tech.FailureCount++;
                        changed = true;
                    }
                }
                if (changed)
                    PersistBuiltInStats();
            }
        }

        /// <summary>
        /// File under AppData/RhinoElnerio that maps each id to an array [successCount,
        /// failureCount].
        /// </summary>
        private static string StatsPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RhinoElnerio", "technique_stats.json");

        /// <summary>
        /// Copies the saved counts onto the loaded techniques, ignoring arrays with fewer than two
        /// numbers. A missing, unreadable or malformed file leaves the counts as they came from the
        /// technique JSON.
        /// </summary>
        private static void LoadBuiltInStats()
        {
            try
            {
                var statsPath = StatsPath;
                if (!File.Exists(statsPath)) return;
                var statsMap = JsonConvert.DeserializeObject<Dictionary<string, int[]>>(File.ReadAllText(statsPath));
                if (statsMap == null) return;
                foreach (var t in _techniques)
                {
                    if (t.Id != null && statsMap.TryGetValue(t.Id, out var s) && s != null && s.Length >= 2)
                    {
                        t.SuccessCount = s[0];
                        t.FailureCount = s[1];
                    }
                }
            }
            catch (Exception)
            {
                // 统计加载失败不影响主流程
            }
        }

        /// <summary>
        /// Rewrites the whole file from the current list and leaves out techniques whose counts are
        /// both zero. On failure the counts stay only in memory until the next Initialize.
        /// </summary>
        private static void PersistBuiltInStats()
        {
            try
            {
                var statsPath = StatsPath;
                var statsMap = new Dictionary<string, int[]>();
                foreach (var t in _techniques)
                {
                    if (t.SuccessCount > 0 || t.FailureCount > 0)
                        statsMap[t.Id] = new[] { t.SuccessCount, t.FailureCount };
                }
                Directory.CreateDirectory(Path.GetDirectoryName(statsPath));
                var json = JsonConvert.SerializeObject(statsMap, Formatting.Indented);
                FileUtils.AtomicWrite(statsPath, json);
            }
            catch (Exception)
            {
                // 统计持久化失败不影响主流程
            }
        }

        /// <summary>
        /// 保存用户自定义技法（写入 AppData user techniques 目录）
        /// </summary>
        public static void SaveUserTechnique(Technique technique)
        {
            if (technique == null)
            {
                throw new ArgumentNullException(nameof(technique));
            }

            // The validated, trimmed id names the file, so the path stays inside the techniques
            // folder; for example "my-fillet_2" becomes my-fillet_2.json.
            string safeId = ValidateTechniqueId(technique.Id);

            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RhinoElnerio", "techniques");
            // This is the same folder LoadUserTechniques reads, so the technique reloads on the
            // next Initialize. The exception is a built-in with the same id, which causes the file
            // to be skipped on load.
            Directory.CreateDirectory(dir);

            var filePath = Path.Combine(dir, $"{safeId}.json");
            var json = JsonConvert.SerializeObject(technique, Formatting.Indented);
            FileUtils.AtomicWrite(filePath, json);

            // If the list is not built yet, Initialize runs after the file write and reads the
            // file back, so FindIndex replaces it instead of adding a duplicate. The replacement
            // ignores versions and deprecation.
            lock (_lock)
            {
                if (_techniques == null) Initialize();
                var existing = _techniques.FindIndex(t => t.Id == safeId);
                if (existing >= 0)
                {
                    _techniques[existing] = technique;
                }
                else
                {
                    _techniques.Add(technique);
                }
            }
        }

        /// <summary>
        /// 校验技法 id：仅允许字母数字、下划线、连字符，长度限制 64。
        /// 防止 ident 拼接出 ../ 路径或其他危险字符。
        /// </summary>
        private static string ValidateTechniqueId(string id)
        {
            // The length limit is counted after trimming. char.IsLetterOrDigit accepts Unicode
            // letters and digits, not only ASCII. "../x" is rejected at the '.'.
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("Technique id must not be empty.");
            var trimmed = id.Trim();
            if (trimmed.Length > 64)
                throw new ArgumentException("Technique id is too long (max 64).");
            foreach (var ch in trimmed)
            {
                if (!(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-'))
                    throw new ArgumentException(
                        $"Technique id contains invalid character '{ch}'.");
            }
            return trimmed;
        }

        private static void LoadBuiltIn()
        {
            var resourceDir = FindResourceDir("techniques");
            // When no resource folder is found, the built-ins are quietly absent and loading
            // continues.
            if (resourceDir == null)
            {
                return;
            }

            LoadFromDirectory(resourceDir);
        }

        private static void LoadUserTechniques()
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RhinoElnerio", "techniques");

            if (!Directory.Exists(dir))
            {
                return;
            }

            // User files cannot override an id that is already loaded, and among user files the
            // first one read for an id wins. Files that fail to read or parse are skipped.
            var existingIds = new HashSet<string>(_techniques.Select(t => t.Id));
            foreach (var file in Directory.GetFiles(dir, "*.json"))
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var tech = JsonConvert.DeserializeObject<Technique>(json);
                    if (tech != null && !existingIds.Contains(tech.Id))
                    {
                        _techniques.Add(tech);
                        existingIds.Add(tech.Id);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Remote entries replace the local entry with the same id in place, whatever its version,
        /// and new ids are appended. Any exception ends the merge quietly and keeps whatever was
        /// already merged.
        /// </summary>
        private static void MergeRemoteTechniques()
        {
            try
            {
                RemoteSkillSync.EnsureFetched();
                var json = RemoteSkillSync.GetCachedTechniquesJson();
                if (string.IsNullOrEmpty(json)) return;

                var remote = JsonConvert.DeserializeObject<List<Technique>>(json);
                if (remote == null || remote.Count == 0) return;

                var idToIndex = new Dictionary<string, int>();
                // For duplicate local ids the map keeps the last index, so only that copy gets
                // replaced.
                for (int i = 0; i < _techniques.Count; i++)
                {
                    if (_techniques[i].Id != null)
                        idToIndex[_techniques[i].Id] = i;
                }

                int updated = 0, added = 0;
                foreach (var tech in remote)
                {
                    if (tech?.Id == null) continue;
                    int existingIdx;
                    if (idToIndex.TryGetValue(tech.Id, out existingIdx))
                    {
                        _techniques[existingIdx] = tech;
                        updated++;
                    }
                    else
                    {
                        _techniques.Add(tech);
                        // Recording the appended index means a later duplicate in the remote list
                        // replaces the earlier remote entry.
                        idToIndex[tech.Id] = _techniques.Count - 1;
                        added++;
                    }
                }

                if (updated > 0 || added > 0)
                    RhinoApp.WriteLine($"[Rhino Elnerio] Remote techniques: {updated} updated, {added} new.");
            }
            catch (Exception)
            {
                // 远程技法合并失败不影响主体启动
            }
        }

        private static void LoadFromDirectory(string dir)
        {
            // A directory named "pending" yields nothing, and only top-level *.json files are
            // read.
            var dirName = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (dirName.Equals("pending", StringComparison.OrdinalIgnoreCase))
                return;

            foreach (var file in Directory.GetFiles(dir, "*.json"))
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var tech = JsonConvert.DeserializeObject<Technique>(json);
                    if (tech != null)
                    {
                        // Entries with duplicate ids are all appended here; FilterActiveOnly later
                        // keeps the highest version.
                        _techniques.Add(tech);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Checks three locations in order and returns the first that exists: Resources beside the
        /// assembly, a Resources folder three directories above it, then the environment override.
        /// Returns null if none of them exist.
        /// </summary>
        private static string FindResourceDir(string subdir)
        {
            var baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var path = Path.Combine(baseDir, "Resources", subdir);
            if (Directory.Exists(path))
            {
                return path;
            }

            path = Path.Combine(baseDir, "..", "..", "..", "plugin", "RhinoMCP", "Resources", subdir);
            if (Directory.Exists(path))
            {
                return path;
            }

            var overrideDir = Environment.GetEnvironmentVariable(ResourceDirOverrideEnv);
            if (!string.IsNullOrWhiteSpace(overrideDir))
            {
                var overridePath = Path.Combine(overrideDir, subdir);
                if (Directory.Exists(overridePath))
                {
                    return overridePath;
                }
            }

            return null;
        }
    }
}
