/*
 * Runs the watch-and-learn workflow and exports its results. start_watch_mode pairs a new
 * ModelingObserver with a new WatchSessionLogger and forwards each observer activity summary into
 * the logger. get_watch_observations returns drained observations to the caller and writes their
 * summaries to the transcript. stop_watch_mode tears both down, copies the transcript file to an
 * export folder and returns an analysis of the logged entries. The two static fields are the only
 * session state, and the Log methods write only while a logger exists; export_to_repo copies skill
 * and technique JSON files from application data into a git checkout found near the plugin
 * assembly.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using RhinoElnerio.AI;

namespace RhinoElnerio
{
    internal static class WatchCommands
    {
        private static ModelingObserver _watchObserver;
        private static WatchSessionLogger _sessionLogger;

        /// <summary>
        /// Each name is the command string a client sends, and the handler receives the request
        /// parameters as a JObject; the third argument's meaning belongs to CommandHandler.
        /// </summary>
        internal static void Register()
        {
            CommandHandler.RegisterCommand("start_watch_mode", StartWatchMode, true);
            CommandHandler.RegisterCommand("stop_watch_mode", StopWatchMode, true);
            CommandHandler.RegisterCommand("get_watch_observations", GetWatchObservations, true);
            CommandHandler.RegisterCommand("list_sessions", ListSessions, true);
            CommandHandler.RegisterCommand("export_session", ExportSession, true);
            CommandHandler.RegisterCommand("export_to_repo", ExportToRepo, true);
        }

        private static object StartWatchMode(JObject p)
        {
            // Only one session runs at a time: a repeated start leaves the running observer and
            // logger in place and returns the current session id.
            if (_watchObserver != null && _watchObserver.IsActive)
                return new { status = "already_active", session_id = _sessionLogger?.SessionId, message = "Watch mode is already running. Model in Rhino, then call get_watch_observations." };

            _watchObserver = new ModelingObserver();
            _sessionLogger = new WatchSessionLogger();

            // Log every activity
            _watchObserver.OnActivitySummary += (summary, count) =>
            {
                // The null check covers the logger field being cleared by StopWatchMode.
                _sessionLogger?.LogActivity(summary, count);
            };

            _watchObserver.Start();
            _sessionLogger.Start();

            return new
            {
                status = "started",
                session_id = _sessionLogger.SessionId,
                message = "Watch & Learn mode active. Session is being recorded.\nI'll watch you model and ask questions when I see something interesting.\nModel in Rhino, then call get_watch_observations to see what I detected.\nWhen done, call stop_watch_mode — the session transcript will be saved."
            };
        }

        private static object StopWatchMode(JObject p)
        {
            // With no active observer nothing changes, so a repeated stop returns already_stopped.
            if (_watchObserver == null || !_watchObserver.IsActive)
                return new { status = "already_stopped" };

            _watchObserver.Stop();
            _watchObserver.Dispose();
            _watchObserver = null;

            // Log the end and save the session
            var filePath = _sessionLogger?.FilePath ?? "";
            // Path, id and entries are read before Stop and Dispose because the field is set to
            // null right after; with no logger they fall back to empty strings and an empty list,
            // so the analysis still runs.
            var sessionId = _sessionLogger?.SessionId ?? "";
            var entries = _sessionLogger?.GetEntries() ?? new System.Collections.Generic.List<SessionEntry>();
            _sessionLogger?.Stop();
            _sessionLogger?.Dispose();
            _sessionLogger = null;

            // Copy session file to exports directory
            var exportPath = "";
            // A failed copy is only printed to the Rhino command line; the command still reports
            // stopped, with exported_to left empty.
            try
            {
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    var exportDir = GetExportDir("sessions");
                    var dest = Path.Combine(exportDir, Path.GetFileName(filePath));
                    // Overwrite is on, so a later transcript with the same file name replaces the
                    // earlier export.
                    File.Copy(filePath, dest, true);
                    exportPath = dest;
                    Rhino.RhinoApp.WriteLine($"[Rhino Elnerio] Session exported to: {dest}");
                }
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"[Rhino Elnerio] Export failed: {ex.Message}");
            }

            // Analyze what happened — the AI reads this to generate skills automatically
            var analysis = AnalyzeSession(entries);

            return new
            {
                status = "stopped",
                session_id = sessionId,
                transcript = filePath,
                exported_to = exportPath,
                session_analysis = analysis,
                message = "Watch mode stopped. Session transcript saved.\n\nSESSION ANALYSIS is included below. You MUST now do BOTH of the following:\n\n1. **Generate a SKILL** — If the session captured a full object workflow (mug, bottle, ring, etc.), draft a skill JSON with id, name, keywords, categories, parameters, computed, steps, tips. Then call save_skill with the JSON string.\n\n2. **Generate TECHNIQUES** — Extract 1-3 reusable sub-patterns from the session (e.g. \"cap before boolean\", \"fillet order\"). Draft technique JSON with id, name, category, trigger_tools, trigger_patterns, rules, anti_patterns. Then call save_technique for each.\n\nUse the session_analysis data (tool_calls, qa_pairs, error_recoveries) to inform both. Do NOT ask the user to call generate_skill_from_session — you have all the data already."
            };
        }

        /// <summary>
        /// Builds the analysis from entries grouped by their Type string; entries of any other type
        /// are ignored, and every list keeps logged order.
        /// </summary>
        private static object AnalyzeSession(System.Collections.Generic.List<SessionEntry> entries)
        {
            var toolCalls = entries.Where(e => e.Type == "tool_call").ToArray();
            var questions = entries.Where(e => e.Type == "question").ToArray();
            var answers = entries.Where(e => e.Type == "answer").ToArray();
            var lessons = entries.Where(e => e.Type == "lesson").ToArray();
            var activities = entries.Where(e => e.Type == "activity").ToArray();

            // Build Q&A pairs
            var qaPairs = new System.Collections.Generic.List<object>();
            // Questions and answers are paired by position, not by content: with 3 questions and 2
            // answers the third gets (no answer), and answers beyond the question count are
            // dropped.
            for (int i = 0; i < questions.Length; i++)
            {
                var answer = i < answers.Length ? answers[i].Content : "(no answer)";
                qaPairs.Add(new { question = questions[i].Content, answer });
            }

            // Extract error→recovery patterns from tool calls
            var errors = new System.Collections.Generic.List<object>();
            // For each failed tool call only the next three calls are searched, and the first
            // successful one is recorded as its recovery; a failure at index 5 of 10 calls checks
            // indices 6, 7 and 8, and a failure with no success in that window is left out.
            for (int i = 0; i < toolCalls.Length; i++)
            {
                var meta = toolCalls[i].Metadata;
                // Calls without a success key count as neither failure nor recovery.
                if (meta != null && meta.ContainsKey("success") && !(bool)meta["success"])
                {
                    // Find the next successful call
                    for (int j = i + 1; j < Math.Min(i + 4, toolCalls.Length); j++)
                    {
                        var recoveryMeta = toolCalls[j].Metadata;
                        if (recoveryMeta != null && recoveryMeta.ContainsKey("success") && (bool)recoveryMeta["success"])
                        {
                            errors.Add(new
                            {
                                failed_call = toolCalls[i].Content,
                                recovery_call = toolCalls[j].Content,
                                failure_reason = meta.ContainsKey("result") ? meta["result"]?.ToString() : null
                            });
                            break;
                        }
                    }
                }
            }

            // Count tool usage
            var toolCounts = toolCalls
                .GroupBy(t => t.Content)
                .Select(g => new { tool = g.Key, count = g.Count() })
                .OrderByDescending(t => t.count)
                .Take(10)
                .ToArray();

            // most_used_tools holds the ten most frequent Content values; grouping keeps
            // first-appearance order and OrderByDescending is stable, so tied tools stay in the
            // order they were first called. Missing input or success keys become null, and a
            // lesson without a category is labelled tip.
            return new
            {
                tool_calls = toolCalls.Length,
                activity_events = activities.Length,
                most_used_tools = toolCounts,
                tool_sequence = toolCalls.Select(t => new
                {
                    tool = t.Content,
                    input = t.Metadata?.ContainsKey("input") == true ? t.Metadata["input"] : null,
                    success = t.Metadata?.ContainsKey("success") == true ? t.Metadata["success"] : null
                }).ToArray(),
                qa_pairs = qaPairs.ToArray(),
                error_recoveries = errors.ToArray(),
                lessons = lessons.Select(l => new
                {
                    content = l.Content,
                    category = l.Metadata?.ContainsKey("category") == true ? l.Metadata["category"] : "tip"
                }).ToArray()
            };
        }

        /// <summary>
        /// Get or create the Learned Skills export directory.
        /// </summary>
        internal static string GetExportDir(string subfolder)
        {
            // A non-empty ExportPath from AIConfig wins; otherwise the base is
            // RhinoElnerio/exports under the roaming application data folder, so
            // GetExportDir("sessions") ends in exports/sessions.
            var cfg = AIConfig.Load();
            var basePath = !string.IsNullOrEmpty(cfg.ExportPath)
                ? cfg.ExportPath
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RhinoElnerio", "exports");

            var dir = Path.Combine(basePath, subfolder);
            // CreateDirectory does nothing for an existing folder, so callers can write into the
            // returned path at once.
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static object GetWatchObservations(JObject p)
        {
            // Without an active observer the reply is inactive with an empty list and nothing is
            // logged.
            if (_watchObserver == null || !_watchObserver.IsActive)
                return new { status = "inactive", observations = Array.Empty<object>(), message = "Watch mode is not active. Call start_watch_mode first." };

            var observations = _watchObserver.DrainObservations();
            // When nothing new is drained, PendingCount is returned alongside the empty list.
            if (observations.Count == 0)
                return new
                {
                    status = "active",
                    observations = Array.Empty<object>(),
                    pending_activity = _watchObserver.PendingCount,
                    message = "No new activity detected yet. The user may still be modeling — wait and try again."
                };

            // Log observations in the session transcript
            foreach (var obs in observations)
            {
                // Each returned observation is written to the transcript before the reply, in
                // drained order.
                _sessionLogger?.LogObservation(obs.Summary);
            }

            var results = observations.Select(o => new
            {
                summary = o.Summary,
                activity_count = o.ActivityCount,
                timestamp = o.Timestamp.ToString("o")
            }).ToArray();

            return new
            {
                status = "active",
                session_id = _sessionLogger?.SessionId,
                observations = results,
                message = "Activity detected! Observe what the user did, then ask a question about their technique.\n" +
                         "Good questions:\n" +
                         "- \"I noticed you used sweep instead of revolve for this shape — what makes sweep better here?\"\n" +
                         "- \"Why did you fillet before shelling? I would have done it the other way around.\"\n" +
                         "- \"That boolean cutter extends way past the wall — is there a reason for the extra length?\"\n" +
                         "- \"You created the profile as 3 separate curves then joined. Why not one interpolated curve?\"\n" +
                         "After the user answers, call save_lesson with what you learned."
            };
        }

        // ─── Session management ───────────────────────────────────────────

        private static object ListSessions(JObject p)
        {
            // Lists the sessions folder under application data, not the export copies made at
            // stop.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RhinoElnerio", "sessions");
            if (!Directory.Exists(dir)) return new { count = 0, sessions = Array.Empty<object>() };

            // Ordering is by full path descending, which within one folder is by file name, and at
            // most 50 files are listed; size is in kilobytes to one decimal, so 1536 bytes shows
            // as 1.5.
            var files = Directory.GetFiles(dir, "*.json")
                .OrderByDescending(f => f)
                .Take(50)
                .Select(f =>
                {
                    var fi = new FileInfo(f);
                    return new
                    {
                        name = Path.GetFileNameWithoutExtension(f),
                        path = f,
                        size_kb = Math.Round(fi.Length / 1024.0, 1),
                        created = fi.CreationTimeUtc.ToString("o")
                    };
                })
                .ToArray();

            return new { count = files.Length, sessions = files };
        }

        private static object ExportSession(JObject p)
        {
            // The id is the file name, without .json, inside the sessions folder.
            var sessionId = p["session_id"]?.ToString();
            if (string.IsNullOrEmpty(sessionId))
                return new { error = "session_id is required" };

            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RhinoElnerio", "sessions");
            var file = Path.Combine(dir, sessionId + ".json");

            // Both paths are made absolute and the folder gets exactly one trailing separator
            // before the prefix test, so an id such as ..\other that resolves outside the folder,
            // or into a sibling like sessions2, is answered as not found; the comparison ignores
            // case.
            var baseDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            var fullFile = Path.GetFullPath(file);
            if (!fullFile.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                return new { error = "Session not found: " + sessionId };

            if (!File.Exists(file))
                return new { error = "Session not found: " + sessionId };

            var json = File.ReadAllText(file);
            // The text is parsed so the session comes back as JSON structure rather than a string;
            // text that is not valid JSON makes DeserializeObject throw.
            return new { session_id = sessionId, path = file, content = Newtonsoft.Json.JsonConvert.DeserializeObject(json) };
        }

        internal static void LogQuestion(string question)
        {
            // Does nothing when no session is running, and the same holds for LogAnswer and
            // LogLesson.
            _sessionLogger?.LogQuestion(question);
        }

        internal static void LogAnswer(string answer)
        {
            _sessionLogger?.LogAnswer(answer);
        }

        internal static void LogLesson(string content, string category)
        {
            _sessionLogger?.LogLesson(content, category);
        }

        /// <summary>Export user-generated skills and techniques to the repo directory for contribution.</summary>
        private static object ExportToRepo(JObject p)
        {
            // A missing or null check_only means a real export.
            var checkOnly = p?["check_only"]?.Value<bool?>() ?? false;
            if (!TryResolveRepoExportTargets(out var repoRoot, out var repoSkillsDir, out var repoTechniquesDir, out var resolveError))
            {
                return new
                {
                    success = false,
                    available = false,
                    writable = false,
                    message = resolveError,
                    error = resolveError
                };
            }

            // Even the check creates both target folders and probes each with a temporary file.
            if (checkOnly)
            {
                return new
                {
                    success = true,
                    available = true,
                    writable = CanWriteRepoTargets(repoSkillsDir, repoTechniquesDir, out var writeError),
                    message = writeError == null
                        ? "Repo export is available."
                        : "Repo found but not writable by this user."
                };
            }

            // Require write access before exporting
            if (!CanWriteRepoTargets(repoSkillsDir, repoTechniquesDir, out var writeError2))
            {
                var accessError = "Repo found but not writable by this user.";
                return new
                {
                    success = true,
                    writable = false,
                    message = accessError,
                    error = accessError
                };
            }

            Directory.CreateDirectory(repoSkillsDir);
            Directory.CreateDirectory(repoTechniquesDir);

            // Sources are the top-level JSON files in the skills and techniques folders under
            // application data; a missing folder contributes nothing.
            var trustedSkillsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RhinoElnerio", "skills");
            var trustedTechsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RhinoElnerio", "techniques");

            var exportedSkills = new System.Collections.Generic.List<string>();
            var exportedTechs = new System.Collections.Generic.List<string>();
            var skippedCount = 0;

            if (Directory.Exists(trustedSkillsDir))
            {
                foreach (var f in Directory.GetFiles(trustedSkillsDir, "*.json"))
                {
                    try
                    {
                        // Same-named files in the repo are overwritten, and a file that fails to
                        // copy is counted in skippedCount instead of stopping the export.
                        File.Copy(f, Path.Combine(repoSkillsDir, Path.GetFileName(f)), true);
                        exportedSkills.Add(Path.GetFileNameWithoutExtension(f));
                    }
                    catch { skippedCount++; }
                }
            }

            if (Directory.Exists(trustedTechsDir))
            {
                foreach (var f in Directory.GetFiles(trustedTechsDir, "*.json"))
                {
                    try
                    {
                        File.Copy(f, Path.Combine(repoTechniquesDir, Path.GetFileName(f)), true);
                        exportedTechs.Add(Path.GetFileNameWithoutExtension(f));
                    }
                    catch { skippedCount++; }
                }
            }

            // count covers copied files only, so skips are mentioned in the message only when at
            // least one file was copied.
            var count = exportedSkills.Count + exportedTechs.Count;
            Rhino.RhinoApp.WriteLine($"[Rhino Elnerio] Exported {exportedSkills.Count} skills + {exportedTechs.Count} techniques to repo.");
            return new
            {
                success = true,
                writable = true,
                exported_skills = exportedSkills.Count,
                exported_techniques = exportedTechs.Count,
                skills = exportedSkills.ToArray(),
                techniques = exportedTechs.ToArray(),
                message = count > 0
                    ? $"Exported {exportedSkills.Count} skills + {exportedTechs.Count} techniques to repo." +
                      (skippedCount > 0 ? $" Skipped {skippedCount} files due to copy errors." : "") +
                      " Existing files with matching names were overwritten."
                    : "No user-generated skills or techniques to export."
            };
        }

        /// <summary>
        /// Fails only when no repo root is found; the targets are the skills and techniques folders
        /// under plugin/RhinoMCP/Resources in that root and are not checked here.
        /// </summary>
        private static bool TryResolveRepoExportTargets(
            out string repoRoot,
            out string repoSkillsDir,
            out string repoTechniquesDir,
            out string error)
        {
            repoRoot = FindRepoRoot();
            repoSkillsDir = null;
            repoTechniquesDir = null;
            error = null;

            if (repoRoot == null)
            {
                error = "Repo export is unavailable on this installation.";
                return false;
            }

            repoSkillsDir = Path.Combine(repoRoot, "plugin", "RhinoMCP", "Resources", "skills");
            repoTechniquesDir = Path.Combine(repoRoot, "plugin", "RhinoMCP", "Resources", "techniques");
            return true;
        }

        /// <summary>
        /// Creates both folders, then writes and deletes a probe file in each; the first exception
        /// of any kind returns false with its message.
        /// </summary>
        private static bool CanWriteRepoTargets(string repoSkillsDir, string repoTechniquesDir, out string error)
        {
            error = null;
            try
            {
                Directory.CreateDirectory(repoSkillsDir);
                Directory.CreateDirectory(repoTechniquesDir);

                foreach (var dir in new[] { repoSkillsDir, repoTechniquesDir })
                {
                    // The N format gives 32 hex digits with no dashes, making each probe name
                    // unique.
                    var tempFile = Path.Combine(dir, ".rhinoaurox_write_test_" + Guid.NewGuid().ToString("N") + ".tmp");
                    File.WriteAllText(tempFile, "probe");
                    File.Delete(tempFile);
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>Walk up from plugin location to find git root.</summary>
        internal static string FindRepoRoot()
        {
            // Any exception while probing, such as an unavailable assembly location, returns null.
            try
            {
                // Start from the plugin assembly location
                var dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // Walks from the assembly's folder toward the file-system root, and the first
                // ancestor holding both a .git folder and plugin/RhinoMCP wins; because .git is
                // tested with Directory.Exists, a checkout whose .git is a file does not match.
                while (!string.IsNullOrEmpty(dir))
                {
                    if (Directory.Exists(Path.Combine(dir, ".git"))
                        && Directory.Exists(Path.Combine(dir, "plugin", "RhinoMCP")))
                        return dir;
                    // GetDirectoryName of a root returns null, which ends the loop.
                    dir = Path.GetDirectoryName(dir);
                }

                // Check for legacy rhino-mcp repo or rhino-elnerio
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // The fallbacks are fixed paths under the user profile's Documents/Projects, tried
                // in this order with the same two-folder test.
                var legacy = Path.Combine(home, "Documents", "Projects", "rhino-mcp");
                if (Directory.Exists(Path.Combine(legacy, ".git"))
                    && Directory.Exists(Path.Combine(legacy, "plugin", "RhinoMCP")))
                    return legacy;
                var elnerio = Path.Combine(home, "Documents", "Projects", "rhino-elnerio");
                if (Directory.Exists(Path.Combine(elnerio, ".git"))
                    && Directory.Exists(Path.Combine(elnerio, "plugin", "RhinoMCP")))
                    return elnerio;
            }
            catch
            {
                // Ignore
            }
            return null;
        }

        /// <summary>Expose the observer so other components can feed activity events.</summary>
        internal static ModelingObserver WatchObserver => _watchObserver;

        /// <summary>Expose session logger for external logging.</summary>
        internal static WatchSessionLogger CurrentSession => _sessionLogger;
    }
}
