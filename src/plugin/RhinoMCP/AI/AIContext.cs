/*
 * Builds the text block injected into a model prompt for each chat turn, from the Rhino scene,
 * bundled and remote JSON resources, and several external stores. The constructor starts resource
 * loading on a thread-pool thread, and every entry point that reads the loaded lists first waits
 * on a ready event. On the UI thread, CaptureSceneSnapshot gathers scene JSON, selection, domain
 * hints and document user text. BuildContextFromSnapshot then runs the retrieval steps as parallel
 * tasks, turns the results into prioritized candidate items and admits them greedily against a
 * token budget estimated as characters divided by three. Per-turn statistics live in fields
 * guarded by one lock and are read back by the summary, tool and diagnostic methods. Skill IDs
 * already injected persist across turns until ClearConversationState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Holds the loaded matching data and the statistics of the last assembled turn, so one
    /// instance is meant to live across turns of a conversation.
    /// </summary>
    public class AIContext
    {
        /// <summary>
        /// Filled once by LoadRecipes on the preload thread and only read afterwards, by
        /// MatchRecipes running inside a retrieval task.
        /// </summary>
        private readonly List<Recipe> _recipes = new List<Recipe>();
        private readonly List<Skill> _skills = new List<Skill>();
        /// <summary>
        /// Remote skills whose Id starts with "_" land here too; these entries are never scored by
        /// MatchSkills and are only reached through a step's Uses name, in FormatSkillHint and
        /// GetLastMatchedSkillTools.
        /// </summary>
        private readonly Dictionary<string, Skill> _primitiveSkills = new(); // _* entries from skills dir
        private readonly List<GHPattern> _ghPatterns = new List<GHPattern>();
        /// <summary>
        /// Keys and values are stored lowercased by LoadSynonyms; ExpandKeywords appends a
        /// keyword's synonyms so they count toward a match score.
        /// </summary>
        private readonly Dictionary<string, List<string>> _synonyms = new Dictionary<string, List<string>>();
        /// <summary>
        /// This map and the technique map below are read only by InferCategories, the fallback
        /// route MatchSkills takes when no skill matches by keyword.
        /// </summary>
        private readonly Dictionary<string, List<string>> _objectCategories = new Dictionary<string, List<string>>();
        private readonly Dictionary<string, List<string>> _techniqueCategories = new Dictionary<string, List<string>>();
        /// <summary>
        /// Keys are lowercased on load; later entries with the same lowercased key replace earlier
        /// ones.
        /// </summary>
        private readonly Dictionary<string, IntentMapping> _intentMap = new Dictionary<string, IntentMapping>();

        // Lazy-loading state: resources load on background thread after plugin init
        private volatile bool _resourcesLoaded;
        /// <summary>
        /// Paired with the volatile flag above: the flag gives a cheap check once loading is done,
        /// while the event blocks callers that arrive during loading until the preload's finally
        /// block signals it.
        /// </summary>
        private readonly ManualResetEventSlim _resourcesReady = new ManualResetEventSlim(false);
        /// <summary>
        /// The read-back methods for summary, tools and diagnostics take this lock too, so they
        /// never see a turn's statistics half reset.
        /// </summary>
        private readonly object _buildContextLock = new object(); // Prevents concurrent BuildContext calls from corrupting shared state
        private const string ResourceDirOverrideEnv = "RHINO_ELNERIO_RESOURCE_DIR";
        /// <summary>
        /// ComputeContextBudget clamps its result between the minimum and maximum; GH mode returns
        /// the GH budget directly without passing through the clamp.
        /// </summary>
        private const int MinContextTokenBudget = 1333;
        private const int MaxContextTokenBudget = 8000;
        private const int GhContextTokenBudget = 5333;

        // Track last context for UI display
        private int _lastObjectCount = 0;
        private int _lastLayerCount = 0;
        private string? _lastMatchedSkillName = null;
        private readonly List<string> _lastMatchedSkillExpectedTools = new();
        private readonly List<string> _lastMatchedRecipeNames = new();
        private readonly List<string> _lastMatchedTechniqueIds = new();
        private readonly List<string> _lastMatchedCorrectionIds = new();
        private int _lastLessonCount = 0;
        private int _lastProjectNoteCount = 0;
        /// <summary>
        /// Holds the value from NormalizeMode, so it is only ever "chat", "gh" or "consult".
        /// </summary>
        private string _lastMode = "chat";
        /// <summary>
        /// This starting value only shows in summaries taken before the first build; each build
        /// overwrites it with ComputeContextBudget's result.
        /// </summary>
        private int _lastContextTokenBudget = 3000;
        private int _lastEstimatedInjectedTokens = 0;
        /// <summary>
        /// Used as the key into _mmScale; a unit name absent from that table, including "Unknown",
        /// yields a scale of 1.0, meaning values pass through unconverted.
        /// </summary>
        private string _lastDocumentUnits = "Millimeters"; // Updated when scene info is fetched
        /// <summary>
        /// Null means the next turn cannot take the unchanged-scene fast path; it is nulled after a
        /// conceptual-question turn and by ClearConversationState.
        /// </summary>
        private string? _lastSceneFingerprint = null;       // Hash of scene info — skip re-serialization if unchanged
        private string? _lastContextInjected = null;         // Most recent assembled context for diagnostics
        private string? _lastUserMessage = null;
        // Skills already returned this conversation so follow-ups can reference
        // earlier output instead of paying the expansion cost again.
        private readonly HashSet<string> _injectedSkillIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Matched case-insensitively against each word after trailing punctuation is trimmed; one
        /// hit marks the request heavy and raises the budget to 6666.
        /// </summary>
        private static readonly HashSet<string> ComplexityIndicators = new(StringComparer.OrdinalIgnoreCase)
        {
            "assembly", "precise", "exact", "tolerance", "multiple", "complex", "detailed"
        };
        /// <summary>
        /// Any of these words in a message suppresses the execute_plan batch hint, since such
        /// messages edit or ask about existing state rather than run a fixed build sequence.
        /// </summary>
        private static readonly HashSet<string> ModificationSignals = new(StringComparer.OrdinalIgnoreCase)
        {
            "move", "rotate", "change", "fix", "modify", "adjust", "resize", "update",
            "delete", "remove", "undo", "select", "highlight", "show", "hide",
            "what", "how", "why", "explain", "help", "analyze", "inspect"
        };

        /// <summary>
        /// The discarded return of QueueUserWorkItem only reports whether the work item was queued.
        /// </summary>
        public AIContext()
        {
            // Kick off resource loading on a background thread so it never blocks
            // Rhino's UI thread — even when the user runs BuildContext immediately.
            _ = ThreadPool.QueueUserWorkItem(_ => PreloadResources());
        }

        /// <summary>
        /// Runs once per instance on a pool thread. Because all loaders share one try block, an
        /// exception escaping any loader skips every loader after it, and BuildContext then works
        /// with whatever was filled before the throw.
        /// </summary>
        private void PreloadResources()
        {
            try
            {
                LoadSynonyms();
                LoadRecipes();
                LoadSkills();
                LoadGHPatterns();
                LoadCategoryMap();
                LoadIntentMap();
                // Technique data lives in TechniqueStore, not in this instance, so it is loaded
                // last alongside the local resources.
                TechniqueStore.Initialize();
            }
            catch (Exception)
            {
                // Resources may be partially loaded — still signal ready so
                // BuildContext can proceed with whatever loaded successfully.
            }
            finally
            {
                // The flag is set before the event so a caller that sees the flag true never needs
                // to wait on the event.
                _resourcesLoaded = true;
                _resourcesReady.Set();
            }
        }

        /// <summary>
        /// Waits for the background preload thread to finish.
        /// Called lazily from BuildContext so that a race never returns empty context.
        /// </summary>
        private void EnsureResourcesLoaded()
        {
            // Once loading has finished this returns without touching the event; before that,
            // callers block with no timeout until the preload finishes.
            if (_resourcesLoaded) return;
            _resourcesReady.Wait();
        }

        /// <summary>
        /// Captures the current Rhino scene state into a snapshot that is safe to analyze on a background thread.
        /// Must be called on the UI thread.
        /// </summary>
        public SceneSnapshot CaptureSceneSnapshot()
        {
            // Issues two CommandHandler round trips plus direct RhinoDoc reads for selection and
            // domain hints, which is why this half of the work must stay on the UI thread.
            var snap = new SceneSnapshot
            {
                SceneInfoJson = CommandHandler.Handle(
                    Newtonsoft.Json.JsonConvert.SerializeObject(new { command = "get_scene_info", @params = new { } }),
                    source: "direct"),
                SelectionContext = GetSelectionContext(),
                DomainHints = InferDomainFromScene(),
                DocPath = RhinoDoc.ActiveDoc?.Path,
                ProjectMemoryJson = CommandHandler.Handle(
                    Newtonsoft.Json.JsonConvert.SerializeObject(new { command = "get_document_user_text", @params = new { } }),
                    source: "direct")
            };
            return snap;
        }

        /// <summary>
        /// Builds context from a pre-captured scene snapshot.
        /// Safe to call from a background thread — immutable matching data structures
        /// and pure-string formatting only. The snapshot itself is capture-safe.
        /// </summary>
        public string BuildContextFromSnapshot(SceneSnapshot snap, string userMessage, string mode = "chat")
        {
            // Ensure resources are loaded before any read on _recipes, _skills, _synonyms, etc.
            // No-op if already loaded; blocks only on the very first call during the race window.
            EnsureResourcesLoaded();

            // Serialize all calls to BuildContext — shared state (_lastMatchedSkillExpectedTools, etc.)
            // is not thread-safe. Concurrent calls from Task.Run would corrupt it.
            lock (_buildContextLock)
            {
            // The parts list is the final output in order: selection first, then scene, an
            // optional batch hint, then whichever budgeted candidates fit, then an optional
            // truncation note.
            var parts = new List<string>();

            // Store for skill pre-compute
            _lastUserMessage = userMessage;
            // Mode and budget are fixed before retrieval; the budget later caps how many candidate
            // items are admitted.
            _lastMode = NormalizeMode(mode);
            _lastContextTokenBudget = ComputeContextBudget(userMessage, _lastMode);

            // Reset per-turn stats before generating context so UI/analytics
            // cannot reflect stale values from the previous turn.
            _lastObjectCount = 0;
            _lastLayerCount = 0;
            _lastMatchedSkillName = null;
            _lastMatchedSkillExpectedTools.Clear();
            _lastMatchedRecipeNames.Clear();
            _lastMatchedTechniqueIds.Clear();
            _lastMatchedCorrectionIds.Clear();
            _lastLessonCount = 0;
            _lastProjectNoteCount = 0;
            _lastEstimatedInjectedTokens = 0;
            // Set to an empty string rather than null so a diagnostic snapshot taken while this
            // build is running is impossible (the lock) and one taken after a failure still reads
            // a string.
            _lastContextInjected = "";

            // The selection block goes in first and outside the token budget, so it is never
            // dropped for space.
            if (!string.IsNullOrEmpty(snap.SelectionContext))
            {
                parts.Add(snap.SelectionContext);
            }

            // Fast-path: skip scene-info re-serialization when the scene hasn't
            // changed since last turn (hash comparison). Still attaches a compact
            // reference so the AI knows it's the same state.
            string fingerprint = ComputeSceneFingerprint(snap.SceneInfoJson);
            // On the first turn the stored fingerprint is null, so the scene is always serialized
            // in full; a second turn with identical scene JSON hashes to the same 16 characters
            // and takes the short path.
            bool sceneUnchanged = !string.IsNullOrWhiteSpace(_lastSceneFingerprint)
                                  && string.Equals(_lastSceneFingerprint, fingerprint,
                                      StringComparison.Ordinal);
            // Always update the fingerprint (even if unchanged) so caller gets the latest.
            _lastSceneFingerprint = fingerprint;
            // Build our cached scene stats so UI display stays accurate, but skip
            // serializing them again when the upstream snapshot is unchanged.
            if (sceneUnchanged)
            {
                // The returned summary string is discarded; the call is made to refresh units and
                // counts, because FormatSkillHint reads the unit scale later in this build and
                // must see the current document's units.
                GetLightweightSceneContext(snap.SceneInfoJson); // refreshes cached stats
                parts.Add("[Scene unchanged since last turn — refer to earlier context]");
            }
            else if (IsConceptualQuestion(userMessage))
            {
                // "How do I make a circle?" doesn't need the current scene state —
                // the user is asking about general methodology. A lightweight scene
                // summary (object count + units) stays; full serialization is skipped.
                parts.Add(GetLightweightSceneContext(snap.SceneInfoJson));
                // The object list was not sent, so the next turn must not treat it as already shown.
                _lastSceneFingerprint = null;
            }
            else
            {
                // Parsing the full scene also updates the units, object count and layer count used
                // by the summary and by the mm-to-document conversion in skill hints.
                parts.Add(GetSceneContextFromJson(snap.SceneInfoJson));
            }

            // Retrieval: match skills, recipes, techniques, lessons, corrections
            List<Skill>? matchedSkills = null;
            List<Recipe>? matchedRecipesRaw = null;
            List<Technique>? matchedTechniques = null;
            string? ghPatternContext = null;
            List<Lesson>? matchedLessons = null;
            string? prefContext = null;
            List<Correction>? matchedCorrections = null;
            string? projectMemory = null;
            string? docMemoryContext = null;
            List<Technique>? domainTechniques = null;

            // Run the retrieval steps in parallel.
            bool ghSignals = ContainsGhSignals(userMessage) || NormalizeMode(mode) == "gh";
            bool isGhMode = NormalizeMode(mode) == "gh";

            // Each task writes only its own captured local, so no two tasks share a result
            // variable; the matchers only read the resource lists loaded before
            // EnsureResourcesLoaded returned.
            var matchTasks = new List<Task>
            {
                Task.Run(() => matchedSkills = MatchSkills(userMessage)),
                Task.Run(() => matchedRecipesRaw = MatchRecipes(userMessage)),
                Task.Run(() => matchedTechniques = TechniqueStore.Match(userMessage)),
                Task.Run(() => ghPatternContext = MatchGHPatterns(userMessage)),
                Task.Run(() => matchedLessons = LessonStore.Match(userMessage, maxResults: 5)),
                Task.Run(() => prefContext = PreferenceStore.FormatForContext()),
                Task.Run(() => matchedCorrections = CorrectionStore.MatchByMessage(userMessage, maxResults: 3)),
                Task.Run(() => projectMemory = GetProjectMemoryFromJson(snap.ProjectMemoryJson)),
                Task.Run(() => docMemoryContext = DocumentMemory.FormatForContext(snap.DocPath))
            };

            // Domain-inferred techniques from the scene's geometry types.
            if (snap.DomainHints.Count > 0)
            {
                // InferDomainFromScene always returns a list, possibly empty, so when the snapshot
                // came from CaptureSceneSnapshot the count check needs no null guard.
                matchTasks.Add(Task.Run(() =>
                    domainTechniques = TechniqueStore.MatchByDomain(snap.DomainHints)));
            }

            // WaitAll returns false on timeout instead of throwing, and throws AggregateException
            // only when a task faulted. In either case the build goes on, and results from
            // unfinished or failed tasks stay null.
            try { Task.WaitAll(matchTasks.ToArray(), TimeSpan.FromSeconds(10)); }
            catch (AggregateException) { }

            // Ensure none are null after wait (timeout/cancellation case)
            matchedSkills ??= new List<Skill>();
            matchedRecipesRaw ??= new List<Recipe>();
            matchedTechniques ??= new List<Technique>();
            matchedLessons ??= new List<Lesson>();
            matchedCorrections ??= new List<Correction>();

            // Track the primary matched skill and its expected tools.
            // Skip in GH mode — skills target Rhino tools, not GH component queries.
            var skillIds = isGhMode ? new HashSet<string>() : new HashSet<string>(matchedSkills.Select(s => s.Id));
            if (!isGhMode && matchedSkills.Count > 0)
            {
                // Only the first skill, the highest weighted, is recorded as the turn's matched
                // skill and supplies the expected tool list used by diagnostics.
                _lastMatchedSkillName = matchedSkills[0].Name;
                if (matchedSkills[0].Steps != null)
                {
                    foreach (var step in matchedSkills[0].Steps!)
                    {
                        if (!string.IsNullOrEmpty(step.Tool))
                            _lastMatchedSkillExpectedTools.Add(step.Tool);
                    }
                }
            }

            // Batch hint: if multi-step skill and short message,
            // tell the model to use execute_plan instead of individual calls
            if (matchedSkills.Count > 0
                && matchedSkills[0].Steps != null
                && matchedSkills[0].Steps!.Count >= 3)
            {
                // For example, "make a 20mm box with fillets" is six words; when the top skill has
                // three or more steps and no GH or modification word appears, the hint is added.
                // "move the box up" is blocked by "move". The hint sits outside the budget.
                var words = (userMessage ?? "").Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length <= 20
                    && !ghSignals
                    && !ContainsModificationSignals(userMessage))
                {
                    parts.Add("[MODE: execute_plan preferred — batch all steps into a single execute_plan call for efficiency.]");
                }
            }

            // Build candidate context items and fit them into token budget
            var candidates = new List<BudgetedContextItem>();
            // Keyed by the item object itself, since BudgetedContextItem has no value equality. A
            // skill ID is recorded as injected only when its item survives the budget loop, so a
            // skill dropped for space is expanded again on a later turn.
            var pendingSkillIds = new Dictionary<BudgetedContextItem, string>();
            // Collects the tools of every matched skill, used below to decide whether a technique
            // adds anything beyond what the skills already show.
            var skillToolNames = new HashSet<string>(
                matchedSkills.SelectMany(sk => sk.Steps?.Select(s => s.Tool) ?? Enumerable.Empty<string>()));
            if (!isGhMode)
            {
                for (int i = 0; i < matchedSkills.Count; i++)
                {
                    var skill = matchedSkills[i];
                    var id = skill.Id;
                    string hint;
                    bool isNewSkill = false;
                    if (!string.IsNullOrEmpty(id) && _injectedSkillIds.Contains(id))
                    {
                        // A short reference replaces the full expansion for a skill already
                        // injected earlier in the conversation, costing only a few tokens.
                        hint = "[Skill '" + skill.Name + "' already provided — refer to earlier context]";
                    }
                    else
                    {
                        // The labels appear only when more than one skill matched, so a single
                        // skill is injected without a role prefix.
                        string lead = matchedSkills.Count > 1
                            ? (i == 0 ? "[Primary skill:]\n" : "[Secondary skill:]\n")
                            : "";
                        hint = lead + FormatSkillHint(skill);
                        isNewSkill = !string.IsNullOrEmpty(id);
                    }
                    // Priorities 95, 94 and 93 keep the skills above every other candidate type,
                    // so they are the last items to be dropped when the budget runs short.
                    var skillItem = new BudgetedContextItem(95 - i, hint, "skill");
                    candidates.Add(skillItem);
                    if (isNewSkill) pendingSkillIds[skillItem] = id;
                }
            }

            // Recipes: only named recipes not already covered by a matched skill
            var recipes = isGhMode ? new List<Recipe>() : matchedRecipesRaw.Where(r =>
            {
                // A recipe named "Box Frame" becomes "box_frame" and is dropped when a matched
                // skill has that ID, so the same procedure is not injected twice.
                var candidateId = (r.Name ?? "").ToLowerInvariant().Replace(" ", "_");
                return !skillIds.Contains(candidateId);
            }).ToList();

            if (recipes.Count > 0)
            {
                // Track matched recipe names
                foreach (var r in recipes)
                    _lastMatchedRecipeNames.Add(r.Name);

                var recipeContext = FormatRecipesContext(recipes);
                // All surviving recipes, at most two from MatchRecipes, share a single candidate
                // item, so they are admitted or dropped together.
                candidates.Add(new BudgetedContextItem(60, recipeContext, "recipe"));
            }

            // Techniques: skip if all trigger tools already covered by a matched skill
            _lastMatchedTechniqueIds.Clear();
            foreach (var t in matchedTechniques)
            {
                {
                // Every message-matched technique is recorded here, including ones skipped below,
                // so the scene-inferred pass does not add them back.
                var stableId = !string.IsNullOrWhiteSpace(t.Id) ? t.Id : t.Name;
                if (!string.IsNullOrWhiteSpace(stableId))
                    _lastMatchedTechniqueIds.Add(stableId);
                }

                // Skip techniques whose trigger tools are already covered by a matched skill
                if (t.TriggerTools != null && t.TriggerTools.Count > 0 && skillToolNames.Count > 0)
                {
                    // A technique is skipped only when every one of its trigger tools appears
                    // among the skill tools and it carries no pre-call guidance; partial coverage
                    // keeps it.
                    int covered = t.TriggerTools.Count(tool => skillToolNames.Contains(tool));
                    if (covered == t.TriggerTools.Count && !HasPreCallGuidance(t))
                        continue;
                }

                // Skip techniques whose trigger tools have rich response hints — the tool result
                // will already guide the model's next steps without needing technique text.
                if (t.TriggerTools != null && t.TriggerTools.Count > 0 && t.TriggerTools.All(tool => ToolResultHints.HasSuccessHint(tool)) && !HasPreCallGuidance(t))
                    continue;

                // Techniques are formatted one at a time so each competes for the budget as its
                // own item instead of being dropped as a group.
                var techniqueContext = TechniqueStore.FormatForContext(new List<Technique> { t });
                if (!string.IsNullOrEmpty(techniqueContext))
                    candidates.Add(new BudgetedContextItem(40, techniqueContext, "technique"));
            }

            // GH patterns: boost priority in GH mode
            if (!string.IsNullOrEmpty(ghPatternContext))
            {
                // Patterns are ranked at 70 when GH signals are present, above recipes, and at 30
                // otherwise, below lessons and techniques.
                int ghPriority = ghSignals ? 70 : 30;
                candidates.Add(new BudgetedContextItem(ghPriority, ghPatternContext, "gh_pattern"));
            }

            // Lessons
            _lastLessonCount = matchedLessons.Count;
            // The count reflects lessons matched, whether or not their text later fits the budget.
            var lessonContext = LessonStore.FormatForContext(matchedLessons);
            if (!string.IsNullOrEmpty(lessonContext))
                candidates.Add(new BudgetedContextItem(40, lessonContext, "lesson"));

            // User preferences
            if (!string.IsNullOrEmpty(prefContext))
                candidates.Add(new BudgetedContextItem(55, prefContext, "preference"));

            // Corrections (confidence-based priority)
            // High-confidence corrections matching this turn get priority 50 — the user
            // has already corrected this behavior before, so ignoring it is unacceptable.
            var correctionContext = CorrectionStore.FormatForContext(matchedCorrections);
            if (!string.IsNullOrEmpty(correctionContext))
            {
                // A single correction with confidence of 5 or more lifts the whole correction
                // block to 50; otherwise it sits at 35, under techniques and lessons.
                int corrPriority = matchedCorrections.Any(c => c.Confidence >= 5) ? 50 : 35;
                candidates.Add(new BudgetedContextItem(corrPriority, correctionContext, "correction"));

                // Track matched correction IDs
                foreach (var mc in matchedCorrections)
                {
                    // Correction IDs are recorded when the block is built, even if the budget
                    // later drops it.
                    if (!string.IsNullOrEmpty(mc.Id))
                        _lastMatchedCorrectionIds.Add(mc.Id);
                }
            }

            // Skill warnings (low success rate annotations)
            // Skip in GH mode — skill warnings are Rhino-tool-specific.
            if (!isGhMode && matchedSkills.Count > 0)
            {
                // Only the top skill's warning is considered; at 90 it ranks just under the skill
                // items it annotates.
                var warning = SkillTracker.FormatWarnings(matchedSkills[0].Id);
                if (!string.IsNullOrEmpty(warning))
                    candidates.Add(new BudgetedContextItem(90, warning, "warning"));
            }

            // Project memory
            if (!string.IsNullOrEmpty(projectMemory))
                candidates.Add(new BudgetedContextItem(50, projectMemory, "project_note"));

            // Document memory
            if (!string.IsNullOrEmpty(docMemoryContext))
                candidates.Add(new BudgetedContextItem(25, docMemoryContext, "doc_memory"));

            // Domain-inferred techniques not already matched by message
            if (domainTechniques != null)
            {
                // Scene-inferred techniques already matched from the message are skipped by stable
                // ID, so each technique appears at most once per turn.
                foreach (var t in domainTechniques)
                {
                    var stableId = !string.IsNullOrWhiteSpace(t.Id) ? t.Id : t.Name;
                    if (!_lastMatchedTechniqueIds.Contains(stableId))
                    {
                        var tc = TechniqueStore.FormatForContext(new List<Technique> { t });
                        if (!string.IsNullOrEmpty(tc))
                            candidates.Add(new BudgetedContextItem(35, tc, "scene-inferred-technique"));
                    }
                }
            }

            // Sort by priority descending, then assign to budgeted context parts.
            candidates.Sort((a, b) => b.Priority.CompareTo(a.Priority));
            // Costs are charged against a running budget that starts at this turn's computed size;
            // the selection, scene and batch-hint parts added earlier are not charged.
            int budget = _lastContextTokenBudget;
            int omitted = 0;
            foreach (var c in candidates)
            {
                // Admission is greedy rather than first-fail. With 2000 left, a 7500-character
                // item costs 2500 and is omitted, yet a following 3000-character item costs 1000
                // and still goes in, leaving 1000.
                int cost = c.Content.Length / 3;
                if (cost > budget) { omitted++; continue; }
                parts.Add(c.Content);
                budget -= cost;
                if (pendingSkillIds.TryGetValue(c, out var addedSkillId))
                    _injectedSkillIds.Add(addedSkillId);
            }
            // The note gives only the count of items dropped, whatever their type.
            if (omitted > 0)
                parts.Add($"\n[Note: {omitted} additional context item(s) (lessons, corrections, preferences) truncated due to token budget.]");

            _lastContextInjected = string.Join("\n", parts);
            // The estimate covers every part, including ones outside the budget, so it can exceed
            // the budget; Math.Max keeps it at least 1.
            _lastEstimatedInjectedTokens = Math.Max(1, _lastContextInjected.Length / 3);
            return _lastContextInjected;
            } // lock
        }

        /// <summary>
        /// Chooses a token budget from the shape of the message. GH mode always gets the GH budget.
        /// Otherwise a message is heavy when it has more than 25 words, a complexity word, two or
        /// more "and"s, or an integer above 3. Heavy gets 6666, eight words or fewer gets 2000, and
        /// anything else gets 4000. "draw a circle" gives 2000, while "make 5 boxes" gives 6666
        /// because 5 is above 3.
        /// </summary>
        private int ComputeContextBudget(string? userMessage, string mode)
        {
            if (string.Equals(mode, "gh", StringComparison.OrdinalIgnoreCase))
                return GhContextTokenBudget;

            var text = (userMessage ?? "").Trim();
            var words = text.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            int wordCount = words.Length;
            bool complex = false;
            int andCount = 0;
            bool largeNumber = false;

            foreach (var raw in words)
            {
                // Trailing punctuation is trimmed so "exact," and "10," still count; a token like
                // "10mm" fails int.TryParse and is not treated as a number.
                var w = raw.TrimEnd(',', '.', '!', '?', ';', ':');
                if (ComplexityIndicators.Contains(w))
                    complex = true;
                if (string.Equals(w, "and", StringComparison.OrdinalIgnoreCase))
                    andCount++;
                if (int.TryParse(w, out var n) && n > 3)
                    largeNumber = true;
            }

            bool heavyIntent = wordCount > 25 || complex || andCount >= 2 || largeNumber;
            int budget;
            if (heavyIntent)
                budget = 6666;
            else if (wordCount <= 8)
                budget = 2000;
            else
                budget = 4000;

            // The three fixed budgets already fall inside the clamp range; the clamp bounds
            // whatever value the branches produce.
            return Math.Max(MinContextTokenBudget, Math.Min(MaxContextTokenBudget, budget));
        }

        /// <summary>
        /// Backward-compatible overload: captures scene state and builds context
        /// in a single UI-thread call. Use <see cref="CaptureSceneSnapshot"/> + 
        /// <see cref="BuildContextFromSnapshot"/> for async processing.
        /// </summary>
        public string BuildContext(string userMessage, string mode = "chat")
        {
            // Because this captures the snapshot itself, the whole call must run on the UI thread.
            var snapshot = CaptureSceneSnapshot();
            return BuildContextFromSnapshot(snapshot, userMessage, mode);
        }

        /// <summary>
        /// " GH " normalizes to "gh", while null, blank or any unrecognized value falls back to
        /// "chat".
        /// </summary>
        private static string NormalizeMode(string? mode)
        {
            if (string.IsNullOrWhiteSpace(mode))
                return "chat";

            var normalized = mode.Trim().ToLowerInvariant();
            return normalized is "gh" or "consult" ? normalized : "chat";
        }

        /// <summary>
        /// "gh" must be a whole token, because as a substring it would match words like "high" or
        /// "through"; the other signals are plain substring checks, so "sliders" or "definitions"
        /// also match. MatchGHPatterns uses its own list with "script" and whole-token checks only.
        /// </summary>
        private static bool ContainsGhSignals(string? message)
        {
            if (string.IsNullOrEmpty(message))
                return false;

            var lower = message.ToLowerInvariant();
            var words = TokenizeMessage(lower);
            return new[] { "parametric", "grasshopper", "gh", "definition", "slider", "adjustable" }
                .Any(s => s == "gh" ? words.Contains(s) : lower.Contains(s));
        }

        /// <summary>
        /// The apostrophe is not a separator, so "what's" stays one word and does not match "what",
        /// while "What?" does match because the comparer ignores case.
        /// </summary>
        private static bool ContainsModificationSignals(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return false;

            var words = message.Split(new[] { ' ', '\t', '\n', '\r', ',', '.', '!', '?' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var w in words)
            {
                if (ModificationSignals.Contains(w))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the active document directly, so it runs during UI-thread capture. About the first
        /// 201 objects are examined. "curve" is only reported when neither a solid nor a mesh was
        /// seen, so curve-only scenes get curve techniques.
        /// </summary>
        private static List<string> InferDomainFromScene()
        {
            var hints = new List<string>();
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return hints;

                bool hasSubD = false, hasMesh = false, hasSolid = false, hasCurve = false;
                int seen = 0;

                foreach (var obj in doc.Objects)
                {
                    // The post-increment compares the old count, so the loop breaks on the 202nd
                    // object.
                    if (seen++ > 200) break; // don't scan huge scenes
                    var geom = obj.Geometry;
                    if (geom == null) continue;

                    if (!hasSubD && geom.ObjectType == Rhino.DocObjects.ObjectType.SubD) hasSubD = true;
                    if (!hasMesh && geom.ObjectType == Rhino.DocObjects.ObjectType.Mesh) hasMesh = true;
                    if (!hasCurve && geom.ObjectType == Rhino.DocObjects.ObjectType.Curve) hasCurve = true;

                    // Solids are found through Brep.IsSolid rather than ObjectType, so only Brep
                    // geometry can set this hint.
                    if (!hasSolid && geom is Rhino.Geometry.Brep brep && brep.IsSolid)
                        hasSolid = true;
                }

                if (hasSubD) hints.Add("subd");
                if (hasMesh) hints.Add("mesh");
                if (hasSolid) hints.Add("solid");
                if (hasCurve && !hasSolid && !hasMesh) hints.Add("curve");
            }
            catch (Exception)
            {
                // Scene enumeration failures are non-fatal — domain inference is best-effort.
            }

            return hints;
        }

        /// <summary>
        /// Pairs a piece of context text with the priority used to sort candidates; the item
        /// instance also serves as the dictionary key that ties a skill ID to its budget outcome.
        /// </summary>
        private sealed class BudgetedContextItem
        {
            public int Priority { get; }
            public string Content { get; }
            public string Type { get; }

            public BudgetedContextItem(int priority, string content, string type)
            {
                Priority = priority;
                Content = content;
                Type = type;
            }
        }

        /// <summary>
        /// Renders each recipe as a single arrow chain such as "  Box: AddBox(width=10, height=5) →
        /// FilletEdge", followed by up to two tips. Example values whose text starts with "&lt;"
        /// are left out, and at most three are shown per step; a step with no usable values shows
        /// only its tool name.
        /// </summary>
        private string FormatRecipesContext(List<Recipe> recipes)
        {
            var parts = new List<string>();
            parts.Add("\n[Suggested approaches:]");

            foreach (var recipe in recipes)
            {
                parts.Add($"  {recipe.Name}: " + string.Join(" → ",
                    recipe.Steps.Select(s =>
                    {
                        // Use concrete example values if available
                        if (s.ParamsExample != null && s.ParamsExample.Count > 0)
                        {
                            var paramStr = string.Join(", ",
                                s.ParamsExample
                                    .Where(kv => !kv.Value.ToString()!.StartsWith("<"))
                                    .Take(3)
                                    .Select(kv => $"{kv.Key}={kv.Value}"));
                            return string.IsNullOrEmpty(paramStr) ? s.Tool : $"{s.Tool}({paramStr})";
                        }
                        return s.Tool;
                    })));

                // Include up to two tips per recipe
                for (int i = 0; i < Math.Min(2, recipe.Tips.Count); i++)
                {
                    parts.Add($"  Tip: {recipe.Tips[i]}");
                }
            }

            return string.Join("\n", parts);
        }

        /// <summary>
        /// Produces a one-line status such as "12 obj, 3 layers | Skill: Box | 2 lessons | Mode:
        /// chat | Ctx est: 850/2000 tok". Recipe names appear only when no skill matched.
        /// </summary>
        public string BuildContextSummary()
        {
            lock (_buildContextLock)
            {
            var parts = new List<string>();

            parts.Add($"{_lastObjectCount} obj, {_lastLayerCount} layers");

            if (!string.IsNullOrEmpty(_lastMatchedSkillName))
                parts.Add($"Skill: {_lastMatchedSkillName}");
            else if (_lastMatchedRecipeNames.Count > 0)
                parts.Add($"Recipe: {string.Join(", ", _lastMatchedRecipeNames)}");

            if (_lastLessonCount > 0)
                parts.Add($"{_lastLessonCount} lesson{(_lastLessonCount > 1 ? "s" : "")}");

            if (_lastProjectNoteCount > 0)
                parts.Add($"{_lastProjectNoteCount} project note{(_lastProjectNoteCount > 1 ? "s" : "")}");

            parts.Add($"Mode: {_lastMode}");

            parts.Add($"Ctx est: {_lastEstimatedInjectedTokens}/{_lastContextTokenBudget} tok");

            return string.Join(" | ", parts);
            } // lock
        }

        /// <summary>
        /// Returns the tool names from the last matched skill (including primitive sub-steps).
        /// Used by the analyzer to detect skill-sequence similarity for skill promotion.
        /// </summary>
        public HashSet<string> GetLastMatchedSkillTools()
        {
            // Unlike the expected-tool list stored during the build, this expands steps that use a
            // primitive skill into that primitive's tools, one level deep. The skill is found
            // again by name, so the first skill with that name supplies the steps.
            lock (_buildContextLock)
            {
            var tools = new HashSet<string>();
            if (string.IsNullOrEmpty(_lastMatchedSkillName)) return tools;
            var skill = _skills.FirstOrDefault(s => s.Name == _lastMatchedSkillName);
            if (skill?.Steps == null) return tools;

            foreach (var step in skill.Steps)
            {
                if (!string.IsNullOrEmpty(step.Tool))
                    tools.Add(step.Tool);
                if (!string.IsNullOrEmpty(step.Uses) &&
                    _primitiveSkills.TryGetValue(step.Uses, out var prim))
                {
                    foreach (var ps in prim.Steps)
                        if (!string.IsNullOrEmpty(ps.Tool))
                            tools.Add(ps.Tool);
                }
            }
            return tools;
            } // lock
        }

        /// <summary>
        /// Clears the injected skill ID cache. Call when a new conversation starts
        /// to prevent stale skill IDs from persisting across conversation boundaries.
        /// </summary>
        public void ClearConversationState()
        {
            // Clearing the fingerprint also forces the next turn to send the full scene, since the
            // new conversation has no earlier scene listing to refer to.
            lock (_buildContextLock)
            {
                _injectedSkillIds.Clear();
                _lastSceneFingerprint = null;
            }
        }

        /// <summary>
        /// Returns a snapshot of the last assembled context for diagnostics and testing.
        /// </summary>
        public AIContextSnapshot GetLastContextSnapshot()
        {
            lock (_buildContextLock)
            {
            // Lists are copied so the caller's snapshot stays fixed when the next build clears and
            // refills the fields.
            return new AIContextSnapshot
            {
                ContextInjected = _lastContextInjected ?? "",
                MatchedSkill = _lastMatchedSkillName,
                MatchedSkillExpectedTools = new List<string>(_lastMatchedSkillExpectedTools),
                MatchedTechniques = new List<string>(_lastMatchedTechniqueIds),
                MatchedRecipes = new List<string>(_lastMatchedRecipeNames),
                ObjectCount = _lastObjectCount,
                LayerCount = _lastLayerCount,
                LessonCount = _lastLessonCount,
                ProjectNoteCount = _lastProjectNoteCount,
                Mode = _lastMode,
                ContextTokenBudget = _lastContextTokenBudget,
                InjectedTokenEstimate = _lastEstimatedInjectedTokens,
                MatchedCorrectionIds = new List<string>(_lastMatchedCorrectionIds)
            };
            }
        }

        private string GetSceneContext()
        {
            // Fetches and formats in one synchronous call, so like CaptureSceneSnapshot it relies
            // on being able to reach CommandHandler and the document from the calling thread.
            var result = CommandHandler.Handle(
                Newtonsoft.Json.JsonConvert.SerializeObject(new { command = "get_scene_info", @params = new { } }),
                source: "direct");
            return GetSceneContextFromJson(result);
        }

        /// <summary>Returns the mm conversion factor for the last-seen document unit system.</summary>
        private double GetMmScale()
        {
            // Reads the units recorded by the most recent scene parse, so it reflects the last
            // document seen, not necessarily the active one.
            return _mmScale.TryGetValue(_lastDocumentUnits, out var s) ? s : 1.0;
        }

        /// <summary>Exposes unit multiplier from mm for other components (ScenarioContext).</summary>
        public static double GetMmScaleForUnits(string units) =>
            _mmScale.TryGetValue(units ?? "Millimeters", out var s) ? s : 1.0;

        /// <summary>Converts a metric (mm) value to the document's native unit.</summary>
        private double ConvertMm(double valueMm)
        {
            // For a document in inches, 25 mm becomes 25 × 0.03937 ≈ 0.9843, rounded to four
            // decimals; millimeter documents return the value untouched.
            var scale = GetMmScale();
            if (scale == 1.0) return valueMm;
            return Math.Round(valueMm * scale, 4);
        }

        /// <summary>
        /// Builds scene context from already-fetched scene info JSON.
        /// </summary>
        private string GetSceneContextFromJson(string sceneInfoJson)
        {
            // Reads {"success": true, "result": {"objects": [...], "layers": [...], "units":
            // "..."}} and records units and counts as side effects. Scenes of ten objects or
            // fewer, or scenes with no object named in the message, list up to 30 objects. Larger
            // scenes that name objects list up to ten named ones and summarize the rest by type.
            try
            {
                var json = JObject.Parse(sceneInfoJson);
                if (json["success"]?.Value<bool>() != true)
                    return "[Scene: unable to fetch]";

                var result = json["result"] as JObject;
                if (result == null) return "[Scene: empty]";

                var objects = result["objects"] as JArray ?? new JArray();
                var layers = result["layers"] as JArray ?? new JArray();
                var units = result["units"]?.ToString() ?? "Unknown";

                _lastDocumentUnits = units;
                _lastObjectCount = objects.Count;
                _lastLayerCount = layers.Count;
                var mmScale = GetMmScale();
                // The scale is appended only when it differs from 1.0, so the model learns that mm
                // values must be multiplied, for example "mm_scale=0.001" for meters.
                var unitScaleNote = mmScale != 1.0 ? $", mm_scale={mmScale}" : "";

                if (objects.Count == 0)
                    return $"[Scene: empty document, units={units}{unitScaleNote}]";

                // For large scenes, show only objects matching the user's message
                var referencedIndices = new HashSet<int>();
                // Matching is a case-insensitive substring test of each object's name inside the
                // message, so an object named "Wall" is picked up by "move the wall left".
                if (!string.IsNullOrEmpty(_lastUserMessage) && objects.Count > 10)
                {
                    // Find objects referenced by name in user message
                    for (int i = 0; i < objects.Count; i++)
                    {
                        var o = objects[i] as JObject;
                        if (o == null) continue;
                        var name = o["name"]?.ToString();
                        if (!string.IsNullOrEmpty(name) && _lastUserMessage!.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                            referencedIndices.Add(i);
                    }
                }

                var lines = new List<string>();
                // In this branch, for example, 40 objects with 2 named in the message gives two
                // detailed lines plus "Other: 38 objects (30x Brep, 8x Curve)".
                if (referencedIndices.Count > 0 && objects.Count > 10)
                {
                    // Large scene: show referenced objects in detail
                    lines.Add($"[Scene: {objects.Count} objects, {layers.Count} layers, units={units}{unitScaleNote}]");
                    lines.Add("Referenced:");
                    foreach (int idx in referencedIndices.Take(10))
                    {
                        var o = objects[idx] as JObject;
                        if (o != null)
                            lines.Add(FormatObjectLine(o));
                    }
                    var remaining = objects.Count - referencedIndices.Count;
                    if (remaining > 0)
                    {
                        // Group remaining by type
                        var byType = new Dictionary<string, int>();
                        for (int i = 0; i < objects.Count; i++)
                        {
                            if (referencedIndices.Contains(i)) continue;
                            var t = (objects[i] as JObject)?["type"]?.ToString() ?? "Other";
                            if (!byType.ContainsKey(t)) byType[t] = 0;
                            byType[t]++;
                        }
                        var breakdown = string.Join(", ", byType.Select(kv => $"{kv.Value}x {kv.Key}"));
                        lines.Add($"Other: {remaining} objects ({breakdown})");
                    }
                }
                else
                {
                    // Small scene or no references: show all (compact)
                    lines.Add($"[Scene: {objects.Count} objects, units={units}{unitScaleNote}]");
                    // Without references, only the first 30 objects are listed and the rest are
                    // reduced to a count.
                    int maxShow = Math.Min(objects.Count, 30);
                    for (int i = 0; i < maxShow; i++)
                    {
                        if (objects[i] is not JObject o) continue;
                        lines.Add(FormatObjectLine(o));
                    }
                    if (objects.Count > 30)
                        lines.Add($"  ... and {objects.Count - 30} more");
                }

                return string.Join("\n", lines);
            }
            catch (Exception ex)
            {
                // The exception text is embedded so the model and diagnostics can see why the
                // scene is missing.
                return "[Scene: error — " + ex.Message + "]";
            }
        }

        /// <summary>Returns true if the user's message looks like a general knowledge question
        /// that doesn't require knowledge of the current scene state.</summary>
        private static bool IsConceptualQuestion(string? message)
        {
            // "how do i loft two curves" is conceptual, but a message containing something shaped
            // like a GUID start (eight hex digits, dash, four hex digits) never is. Prefixes
            // include their trailing space, so a bare "explain" does not match.
            if (string.IsNullOrWhiteSpace(message)) return false;
            var lower = message.Trim().ToLowerInvariant();
            // UUID / GUID references mean the question IS about a specific scene object —
            // never skip context for those.
            if (Regex.IsMatch(lower, @"[0-9a-f]{8}-[0-9a-f]{4}")) return false;
            string[] conceptualPrefixes = new[] {
                "how do i ", "how can i ", "how would i ", "how to ",
                "what is a ", "what is an ", "what are ", "what does ",
                "why does ", "why do ", "why is ", "why are ",
                "explain ", "tell me about ", "describe how ",
                "is it possible to ", "can i use ", "should i use ",
                "what's the difference between ", "what's the best way to "
            };
            foreach (var prefix in conceptualPrefixes)
                if (lower.StartsWith(prefix)) return true;
            return false;
        }

        /// <summary>Cheap scene summary without listing individual objects.</summary>
        private string GetLightweightSceneContext(string sceneInfoJson)
        {
            // Updates the same units and counts as the full parser, but returns only the header
            // line; its catch-all returns a different fallback text than the full parser.
            try
            {
                var json = JObject.Parse(sceneInfoJson);
                if (json["success"]?.Value<bool>() != true)
                    return "[Scene: unable to fetch]";
                var result = json["result"] as JObject;
                if (result == null) return "[Scene: empty]";
                var objects = result["objects"] as JArray ?? new JArray();
                var units = result["units"]?.ToString() ?? "Unknown";
                _lastDocumentUnits = units;
                _lastObjectCount = objects.Count;
                _lastLayerCount = (result["layers"] as JArray ?? new JArray()).Count;
                var mmScale = GetMmScale();
                var unitScaleNote = mmScale != 1.0 ? $", mm_scale={mmScale}" : "";
                return $"[Scene: {objects.Count} objects, units={units}{unitScaleNote}]";
            }
            catch { return "[Scene: unavailable]"; }
        }

        /// <summary>
        /// Produces a line like "  - id=…, type=Brep, name='Lid', layer='Parts'"; missing id or
        /// type print "?", and an empty name or layer is left out.
        /// </summary>
        private static string FormatObjectLine(JObject o)
        {
            var id = o["id"]?.ToString() ?? "?";
            var type = o["type"]?.ToString() ?? "?";
            var name = o["name"]?.ToString();
            var layer = o["layer"]?.ToString();
            var parts = new List<string> { $"id={id}", $"type={type}" };
            if (!string.IsNullOrEmpty(name)) parts.Add($"name='{name}'");
            if (!string.IsNullOrEmpty(layer)) parts.Add($"layer='{layer}'");
            return "  - " + string.Join(", ", parts);
        }

        /// <summary>Returns a stable short hash of a scene snapshot JSON string,
        /// used to skip re-serialization when the scene hasn't changed.</summary>
        private static string ComputeSceneFingerprint(string? sceneInfoJson)
        {
            // SHA-256 yields 64 hex characters and only the first 16 are kept; null input is
            // hashed as empty text, so null and empty scene JSON share a fingerprint.
            var input = sceneInfoJson ?? "";
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                    sb.Append(b.ToString("x2"));
                var full = sb.ToString();
                return full.Length <= 16 ? full : full.Substring(0, 16); // first 16 hex chars = 64 bits, safe + fast
            }
        }

        /// <summary>
        /// Detects objects currently selected in the Rhino viewport.
        /// This is the greatest context signal — user's explicit focus.
        /// </summary>
        private string? GetSelectionContext()
        {
            // Selections of 1 to 20 objects produce a block; none or more than 20 return null and
            // add nothing, so the Take(20) below never trims. Ids are shortened to their first
            // eight characters, layer indexes outside the table print "Default", and Brep geometry
            // is tagged solid or open.
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null) return null;
                var selected = doc.Objects.GetSelectedObjects(false, false).ToList();
                if (selected.Count == 0 || selected.Count > 20) return null;

                var lines = new StringBuilder();
                lines.AppendLine("[Currently selected in viewport:");
                foreach (var obj in selected.Take(20))
                {
                    var name = string.IsNullOrEmpty(obj.Attributes.Name) ? "(unnamed)" : obj.Attributes.Name;
                    var layerName = obj.Attributes.LayerIndex >= 0 && obj.Attributes.LayerIndex < doc.Layers.Count
                        ? doc.Layers[obj.Attributes.LayerIndex]?.Name ?? "Default"
                        : "Default";
                    var geom = obj.ObjectType.ToString();
                    var bbox = "";
                    if (obj.Geometry is Rhino.Geometry.Brep brep && brep.IsSolid)
                        bbox = ", solid";
                    else if (obj.Geometry is Rhino.Geometry.Brep openBrep)
                        bbox = ", open";
                    lines.AppendLine($"  - id={obj.Id.ToString().Substring(0, 8)}, name={name}, type={geom}, layer={layerName}{bbox}");
                }
                lines.Append("]");
                return lines.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fetches document user text synchronously and formats it the same way the snapshot path
        /// does.
        /// </summary>
        private string GetProjectMemory()
        {
            var result = CommandHandler.Handle(
                Newtonsoft.Json.JsonConvert.SerializeObject(new { command = "get_document_user_text", @params = new { } }),
                source: "direct");
            return GetProjectMemoryFromJson(result);
        }

        /// <summary>
        /// Parses project memory from pre-fetched document user text JSON.
        /// </summary>
        private string? GetProjectMemoryFromJson(string? docUserTextJson)
        {
            // Only keys starting with "elnerio:" (any case) become notes; "elnerio:style" with
            // value "modern" becomes "  style: modern". Any parse failure returns null, and the
            // note count is only updated when parsing succeeds.
            try
            {
                var json = JObject.Parse(docUserTextJson!);
                if (json["success"]?.Value<bool>() != true)
                    return null;

                var result = json["result"] as JObject;
                if (result == null) return null;

                // Filter to elnerio:* keys and format them
                var notes = new List<string>();
                foreach (var prop in result.Properties())
                {
                    if (prop.Name.StartsWith("elnerio:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Show the inner key name without the prefix
                        var innerKey = prop.Name.Substring("elnerio:".Length);
                        notes.Add($"  {innerKey}: {prop.Value}");
                    }
                }

                _lastProjectNoteCount = notes.Count;

                if (notes.Count == 0) return null;

                return "[Project notes (stored in .3dm file):]\n" + string.Join("\n", notes);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ── Recipe Layer ──────────────────────────────────────────────

        private List<Recipe> MatchRecipes(string userMessage)
        {
            // A recipe qualifies with two keyword hits, counting synonym expansions, or with one
            // hit when an original keyword is among them; the top two by score are kept. With
            // keywords [box] and synonym box→[block], "make a block" scores 1 from the synonym
            // alone and is rejected, while "make a box block" scores 2.
            if (string.IsNullOrEmpty(userMessage) || _recipes.Count == 0)
                return new List<Recipe>();

            var messageLower = userMessage.ToLowerInvariant();
            var msgWords = TokenizeMessage(messageLower);

            return _recipes
                .Select(r => (Recipe: r,
                              Score: ExpandKeywords(r.Keywords).Count(kw =>
                                  KeywordInWords(kw, msgWords)),
                              OriginalHit: r.Keywords.Any(kw =>
                                  KeywordInWords(kw.ToLowerInvariant(), msgWords))))
                .Where(x => x.Score >= 2 || (x.Score >= 1 && x.OriginalHit))
                .OrderByDescending(x => x.Score)
                .Take(2)
                .Select(x => x.Recipe)
                .ToList();
        }

        /// <summary>
        /// Each keyword is lowercased and followed by its synonyms; duplicates are kept, so a word
        /// that is both a keyword and a synonym can add two to a score.
        /// </summary>
        private List<string> ExpandKeywords(List<string> keywords)
        {
            var expanded = new List<string>(keywords.Count * 2);
            foreach (var kw in keywords)
            {
                var lower = kw.ToLowerInvariant();
                expanded.Add(lower);
                if (_synonyms.TryGetValue(lower, out var syns))
                    expanded.AddRange(syns);
            }
            return expanded;
        }

        /// <summary>
        /// Applied to already-lowercased text, so only ASCII letters and digits form tokens and any
        /// other character splits them: "what's" becomes "what" and "s".
        /// </summary>
        private static readonly Regex _wordTokenizer = new Regex(@"[a-z0-9]+",
            RegexOptions.Compiled);

        /// <summary>
        /// Returns a set, so repeated words in the message count once toward any keyword.
        /// </summary>
        private static HashSet<string> TokenizeMessage(string lower)
        {
            var words = new HashSet<string>(StringComparer.Ordinal);
            foreach (Match m in _wordTokenizer.Matches(lower))
                words.Add(m.Value);
            return words;
        }

        /// <summary>
        /// Word-boundary keyword check: single-word keywords must appear as complete words;
        /// multi-word keywords require all component words present.
        /// </summary>
        private static bool KeywordInWords(string kw, HashSet<string> msgWords)
        {
            // All parts of a multi-word keyword must appear, in any order and position: "loft
            // surface" matches "surface then loft".
            var spaceIdx = kw.IndexOf(' ');
            if (spaceIdx < 0)
                return msgWords.Contains(kw);

            var components = kw.Split(' ');
            for (int i = 0; i < components.Length; i++)
            {
                if (!msgWords.Contains(components[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Later keys that lowercase to the same text replace earlier ones; a missing file leaves
        /// synonyms empty, which makes expansion a no-op.
        /// </summary>
        private void LoadSynonyms()
        {
            var synPath = FindResourceFile("synonyms.json");
            if (!File.Exists(synPath))
            {
                return;
            }

            try
            {
                var raw = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(File.ReadAllText(synPath));
                if (raw != null)
                {
                    foreach (var kvp in raw)
                    {
                        _synonyms[kvp.Key.ToLowerInvariant()] = kvp.Value.Select(v => v.ToLowerInvariant()).ToList();
                    }
                }
                RhinoApp.WriteLine($"[Rhino Elnerio] Loaded {_synonyms.Count} synonym groups.");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each *.json file holds one recipe; a file that fails to read or parse is counted and
        /// skipped without stopping the others.
        /// </summary>
        private void LoadRecipes()
        {
            var resourceDir = FindResourceDir("recipes");
            if (!Directory.Exists(resourceDir))
            {
                return;
            }

            int failCount = 0;
            foreach (var file in Directory.GetFiles(resourceDir, "*.json"))
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var recipe = JsonConvert.DeserializeObject<Recipe>(json);
                    if (recipe != null)
                    {
                        _recipes.Add(recipe);
                    }
                }
                catch (Exception)
                {
                    failCount++;
                }
            }

            RhinoApp.WriteLine($"[Rhino Elnerio] Loaded {_recipes.Count} recipes.");
            if (failCount > 0)
                RhinoApp.WriteLine($"[Rhino Elnerio] WARNING: {failCount} recipe files failed to load");
        }

        // ── Skill Layer ────────────────────────────────────────────

        private void LoadSkills()
        {
            int failCount = 0;

            // Load from bundled resources first
            var resourceDir = FindResourceDir("skills");
            if (resourceDir != null && Directory.Exists(resourceDir))
            {
                foreach (var file in Directory.GetFiles(resourceDir, "*.json"))
                {
                    try
                    {
                        var json = File.ReadAllText(file);
                        var skill = JsonConvert.DeserializeObject<Skill>(json);
                        if (skill == null) continue;
                        if (skill.Id.StartsWith("_"))
                            _primitiveSkills[skill.Id] = skill;
                        else
                            _skills.Add(skill);
                    }
                    catch (Exception)
                    {
                        failCount++;
                    }
                }
            }

            // Also check user-defined skills directory
            var userSkillsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RhinoElnerio", "skills");
            if (Directory.Exists(userSkillsDir))
            {
                // The set grows as user skills are added, so two user files with the same ID keep
                // only the first one read.
                var existingIds = new HashSet<string>(_skills.Select(s => s.Id));
                foreach (var file in Directory.GetFiles(userSkillsDir, "*.json"))
                {
                    try
                    {
                        var json = File.ReadAllText(file);
                        var skill = JsonConvert.DeserializeObject<Skill>(json);
                        if (skill != null && !existingIds.Contains(skill.Id))
                        {
                            _skills.Add(skill);
                            existingIds.Add(skill.Id);
                        }
                    }
                    catch (Exception)
                    {
                        failCount++;
                    }
                }
            }

            // Merge remote skills
            try
            {
                // This is the only loader that reaches outside the machine; since it runs inside
                // preload, its duration delays the ready signal that BuildContext waits on.
                RemoteSkillSync.EnsureFetched();
                var remoteJson = RemoteSkillSync.GetCachedSkillsJson();
                if (!string.IsNullOrEmpty(remoteJson))
                {
                    var remoteSkills = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Skill>>(remoteJson);
                    if (remoteSkills != null && remoteSkills.Count > 0)
                    {
                        // When local IDs repeat, the index map keeps the last position, so a
                        // remote skill replaces only that one entry.
                        var existingIdx = new Dictionary<string, int>();
                        for (int i = 0; i < _skills.Count; i++)
                            existingIdx[_skills[i].Id] = i;

                        int updated = 0, added = 0;
                        foreach (var rs in remoteSkills)
                        {
                            if (rs?.Id == null) continue;
                            if (rs.Id.StartsWith("_"))
                            {
                                _primitiveSkills[rs.Id] = rs;
                                continue;
                            }
                            if (existingIdx.TryGetValue(rs.Id, out int idx))
                            {
                                _skills[idx] = rs;  // Override local definition
                                updated++;
                            }
                            else
                            {
                                _skills.Add(rs);
                                existingIdx[rs.Id] = _skills.Count - 1;
                                added++;
                            }
                        }

                        if (updated > 0 || added > 0)
                            RhinoApp.WriteLine($"[Rhino Elnerio] Remote skills: {updated} updated, {added} new.");
                    }
                }
            }
            catch (Exception)
            {
                // Remote skills are optional, don't break local skills
            }

            RhinoApp.WriteLine($"[Rhino Elnerio] Loaded {_skills.Count} skills.");
            if (failCount > 0)
                RhinoApp.WriteLine($"[Rhino Elnerio] WARNING: {failCount} skill files failed to load");
        }

        /// <summary>
        /// Looks under Resources beside the plugin assembly, then in a source-tree path three
        /// levels up, then in a subfolder of the directory named by the override environment
        /// variable; null when none exists.
        /// </summary>
        private string? FindResourceDir(string subdir)
        {
            // Check plugin install directory
            var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var dir = Path.Combine(assemblyDir!, "Resources", subdir);
            if (Directory.Exists(dir)) return dir;

            // Check relative to assembly (for dev scenarios)
            dir = Path.Combine(assemblyDir!, "..", "..", "..", "plugin", "RhinoMCP", "Resources", subdir);
            if (Directory.Exists(dir)) return dir;

            // Check documented dev override for machine-specific resource relocation.
            var overrideDir = Environment.GetEnvironmentVariable(ResourceDirOverrideEnv);
            if (!string.IsNullOrWhiteSpace(overrideDir))
            {
                var candidate = Path.Combine(overrideDir, subdir);
                if (Directory.Exists(candidate)) return candidate;
            }

            return null;
        }

        /// <summary>
        /// Determines if a technique has pre-call guidance that should always be injected,
        /// regardless of whether trigger tools are covered by a skill.
        /// </summary>
        private static bool HasPreCallGuidance(Technique technique)
        {
            // Returns true when any rule contains one of these words as a whole word, or when the
            // technique lists any anti-pattern. "Draw the profile first" qualifies through "draw",
            // and such a technique is kept even when a skill already covers its tools.
            var keywords = new[] { "before", "first", "prepare", "profile", "draw", "setup", "position", "avoid", "never", "instead", "wrong" };
            if (technique.Rules != null)
            {
                foreach (var rule in technique.Rules)
                {
                    if (string.IsNullOrEmpty(rule)) continue;
                    var lower = rule.ToLowerInvariant();
                    foreach (var kw in keywords)
                    {
                        if (ContainsWord(lower, kw))
                            return true;
                    }
                }
            }
            if (technique.AntiPatterns != null && technique.AntiPatterns.Count > 0)
                return true;
            return false;
        }

        /// <summary>
        /// Returns true if text contains word at a word boundary (not a substring of a larger word).
        /// </summary>
        private static bool ContainsWord(string text, string word)
        {
            // Scans every occurrence: in "redraw, then draw" the first hit on "draw" has a letter
            // before it and is rejected, and the search resumes after it to accept the second.
            int idx = 0;
            while ((idx = text.IndexOf(word, idx, StringComparison.Ordinal)) >= 0)
            {
                bool leftOk = idx == 0 || !char.IsLetterOrDigit(text[idx - 1]);
                int end = idx + word.Length;
                bool rightOk = end >= text.Length || !char.IsLetterOrDigit(text[end]);
                if (leftOk && rightOk) return true;
                idx += word.Length;
            }
            return false;
        }

        /// <summary>
        /// Scores skills like recipes do, then reorders them by success history. A skill with 3 of
        /// 4 successful runs gets weight (3+1)/(4+2) ≈ 0.667, doubled to ≈ 1.33×. A skill with 0 of
        /// 10 drops to 1/12 × 2 ≈ 0.17×. Skills without runs keep 1.0×. The qualifying filter uses
        /// raw hits, and only the ranking uses the weighted score.
        /// </summary>
        private List<Skill> MatchSkills(string userMessage)
        {
            if (string.IsNullOrEmpty(userMessage) || _skills.Count == 0)
                return new List<Skill>();

            var messageLower = userMessage.ToLowerInvariant();
            var msgWords = TokenizeMessage(messageLower);

            // Score all skills by keyword match
            var scored = _skills
                .Select(s =>
                {
                    int matches = ExpandKeywords(s.Keywords).Count(kw => KeywordInWords(kw, msgWords));
                    bool originalHit = s.Keywords.Any(kw => KeywordInWords(kw.ToLowerInvariant(), msgWords));
                    var weightedScore = (double)matches;
                    var stats = SkillTracker.GetStats(s.Id);
                    if (stats != null && stats.TotalRuns > 0)
                    {
                        // Laplace-smoothed success rate as weight
                        var weight = (stats.SuccessfulRuns + 1.0) / (stats.TotalRuns + 2.0);
                        weightedScore *= weight / 0.5; // Normalize: 0.5 success = 1.0x weight
                    }
                    return (Skill: s, Score: matches, OriginalHit: originalHit, Weighted: weightedScore);
                })
                .Where(x => x.Score >= 2 || (x.Score >= 1 && x.OriginalHit))
                .OrderByDescending(x => x.Weighted)
                .Take(3)
                .ToList();

            // Smart multi-skill: score threshold
            // If top skill strongly dominates, use only it (avoid noise)
            var result = new List<Skill>();
            if (scored.Count > 0)
                result.Add(scored[0].Skill);
            // With weighted scores 4.0, 2.5 and 2.1, the second passes because 2.5 ≥ 2.0 and the
            // third passes because 2.1 ≥ 2.0. The third is considered only when the second was
            // taken.
            if (scored.Count > 1 && scored[1].Weighted >= scored[0].Weighted * 0.5)
                result.Add(scored[1].Skill);
            if (result.Count == 2 && scored.Count > 2 &&
                scored[2].Weighted >= scored[1].Weighted * 0.8)
                result.Add(scored[2].Skill);

            // Fallback: category-based routing when no direct keyword match
            if (result.Count == 0 && _objectCategories.Count > 0)
            {
                // The fallback runs only when object categories were loaded, though it then also
                // checks technique categories; it returns at most one skill, the first in load
                // order whose categories intersect the inferred ones.
                var inferred = InferCategories(messageLower, msgWords);
                if (inferred.Count > 0)
                {
                    var inferredSet = new HashSet<string>(inferred, StringComparer.OrdinalIgnoreCase);
                    result = _skills
                        .Where(s => s.Categories != null && s.Categories.Any(c => inferredSet.Contains(c)))
                        .Take(1)
                        .ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// Infers skill categories from user message words.
        /// Checks both object categories and technique categories.
        /// </summary>
        private List<string> InferCategories(string messageLower, HashSet<string>? msgWords = null)
        {
            // A category is added once at its first matching term, and object categories come
            // before technique categories in the result.
            msgWords ??= TokenizeMessage(messageLower);
            var categories = new List<string>();

            // Object categories
            foreach (var kvp in _objectCategories)
            {
                foreach (var term in kvp.Value)
                {
                    if (KeywordInWords(term, msgWords)) { categories.Add(kvp.Key); break; }
                }
            }

            // Technique categories
            foreach (var kvp in _techniqueCategories)
            {
                foreach (var term in kvp.Value)
                {
                    if (KeywordInWords(term, msgWords)) { categories.Add(kvp.Key); break; }
                }
            }

            return categories;
        }

        /// <summary>
        /// Expects {"object_categories": {name: [terms]}, "technique_categories": {name: [terms]}};
        /// terms are lowercased so they compare against lowercased message tokens.
        /// </summary>
        private void LoadCategoryMap()
        {
            var path = FindResourceFile("category_map.json");
            if (path == null) return;

            try
            {
                var json = JObject.Parse(File.ReadAllText(path));

                if (json["object_categories"] is JObject oc)
                {
                    foreach (var p in oc.Properties())
                    {
                        _objectCategories[p.Name] = p.Value.ToObject<List<string>>()!
                            .Select(v => v.ToLowerInvariant()).ToList();
                    }
                }

                if (json["technique_categories"] is JObject tc)
                {
                    foreach (var p in tc.Properties())
                    {
                        _techniqueCategories[p.Name] = p.Value.ToObject<List<string>>()!
                            .Select(v => v.ToLowerInvariant()).ToList();
                    }
                }

                RhinoApp.WriteLine($"[Rhino Elnerio] Loaded {_objectCategories.Count} object categories, {_techniqueCategories.Count} technique categories.");
            }
            catch (Exception) { }
        }

        private void LoadIntentMap()
        {
            var path = FindResourceFile("intent_map.json");
            if (path == null) return;

            try
            {
                var json = File.ReadAllText(path);
                var raw = JsonConvert.DeserializeObject<Dictionary<string, IntentMapping>>(json);
                if (raw != null)
                {
                    foreach (var kvp in raw)
                        _intentMap[kvp.Key.ToLowerInvariant()] = kvp.Value;
                }

                RhinoApp.WriteLine($"[Rhino Elnerio] Loaded {_intentMap.Count} intent mappings.");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same search order as FindResourceDir, except the override directory is checked for the
        /// file itself rather than for a subfolder.
        /// </summary>
        private string? FindResourceFile(string filename)
        {
            var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            var paths = new[]
            {
                Path.Combine(assemblyDir!, "Resources", filename),
                Path.Combine(assemblyDir!, "..", "..", "..", "plugin", "RhinoMCP", "Resources", filename)
            };

            foreach (var p in paths)
                if (File.Exists(p)) return p;
            var overrideDir = Environment.GetEnvironmentVariable(ResourceDirOverrideEnv);
            if (!string.IsNullOrWhiteSpace(overrideDir))
            {
                var candidate = Path.Combine(overrideDir!, filename);
                if (File.Exists(candidate)) return candidate;
            }

            return null;
        }

        /// <summary>
        /// Parameter values resolve in a fixed order. A learned override from skill statistics
        /// comes first, then a per-skill preference keyed "skillId.param", then a global dimension
        /// preference (only when the parameter has no default and confidence is at least 3), then
        /// mm-to-document conversion. Overridden values are rounded to one decimal and tagged
        /// "(user-preferred)". A 50 mm default in an inch document is shown as "width=1.9685" with
        /// the unit dropped.
        /// </summary>
        private string FormatSkillHint(Skill skill)
        {
            var paramParts = new List<string>();
            var overrides = PreferenceStore.GetAll();
            var stats = SkillTracker.GetStats(skill.Id);
            var mmScale = GetMmScale();

            if (skill.Parameters != null)
            {
                foreach (var kvp in skill.Parameters)
                {
                    var param = kvp.Value;
                    var defaultVal = param.Default?.ToString() ?? "?";
                    var unit = param.Unit ?? "";
                    bool isOverridden = false;

                    // Per-skill learned overrides take top priority
                    if (stats?.ParameterOverrides != null && stats.ParameterOverrides.TryGetValue(kvp.Key, out double skillOverride))
                    {
                        defaultVal = Math.Round(skillOverride, 1).ToString();
                        isOverridden = true;
                    }
                    // Check per-skill user preferences
                    else if (overrides.SkillParamOverrides.TryGetValue(skill.Id + "." + kvp.Key, out double skillPref))
                    {
                        defaultVal = Math.Round(skillPref, 1).ToString();
                        isOverridden = true;
                    }
                    // Check global dimension preferences (only above confidence threshold)
                    else if (param.Default == null && overrides.Dimensions.TryGetValue(kvp.Key, out var dimPref) && dimPref.Confidence >= 3)
                    {
                        defaultVal = Math.Round(dimPref.Preferred, 1).ToString();
                        isOverridden = true;
                    }
                    // Apply document unit scale: if parameter is in mm and doc is not mm,
                    // convert the default value to the document's native unit.
                    else if (unit == "mm" && mmScale != 1.0 && param.Default != null)
                    {
                        if (double.TryParse(param.Default.ToString(), out double mmVal))
                        {
                            var converted = Math.Round(mmVal * mmScale, 4);
                            defaultVal = converted.ToString();
                            unit = ""; // unit is already in doc units now
                        }
                    }

                    paramParts.Add(isOverridden ? $"{kvp.Key}={defaultVal}{unit}(user-preferred)" : $"{kvp.Key}={defaultVal}{unit}");
                }
            }

            var paramStr = string.Join(", ", paramParts);

            // Build steps — support primitive skill expansion
            var stepStrings = new List<string>();
            if (skill.Steps != null)
            {
                foreach (var s in skill.Steps)
                {
                    var tool = s.Tool ?? "?";
                    // A condition such as "hasHoles" is shown as "[IF hasHoles] Fillet", and the
                    // same prefix is repeated on every expanded sub-step of a primitive.
                    var condPrefix = !string.IsNullOrEmpty(s.Condition) ? $"[IF {s.Condition}] " : "";

                    // Primitive skill expansion — show real tool chain instead of placeholder
                    if (!string.IsNullOrEmpty(s.Uses) && _primitiveSkills.TryGetValue(s.Uses, out var prim))
                    {
                        // Replaces the placeholder step with each tool of the primitive skill in
                        // order; expansion goes only one level deep.
                        foreach (var ps in prim.Steps)
                        {
                            var psTool = ps.Tool ?? "?";
                            stepStrings.Add($"{condPrefix}{psTool}");
                        }
                        continue;
                    }

                    stepStrings.Add(condPrefix + tool);
                }
            }

            var stepFlow = string.Join(" → ", stepStrings);

            // Computed expressions as declared by the skill
            string computedStr = "";
            // Expressions are shown as authored, such as "halfWidth=width / 2"; their evaluated
            // values appear only in the ready-to-use plan below.
            if (skill.Computed != null && skill.Computed.Count > 0)
            {
                var cParts = new List<string>();
                foreach (var kvp in skill.Computed)
                    cParts.Add($"{kvp.Key}={kvp.Value}");
                computedStr = "\nComputed: " + string.Join(", ", cParts);
            }

            // Inline step notes — proven technique notes the model must see
            var inlineNotes = new List<string>();
            if (skill.Steps != null)
            {
                foreach (var step in skill.Steps)
                {
                    if (!string.IsNullOrEmpty(step.Notes))
                        inlineNotes.Add(step.Notes);
                }
            }
            var notesStr = inlineNotes.Count > 0
                ? "\nNotes: " + string.Join(" | ", inlineNotes)
                : "";

            var tips = skill.Tips ?? new List<string>();
            var tipsStr = tips.Count > 0 ? string.Join("\n", tips) : "";

            // Pre-compute final execute_plan JSON for multi-step skills
            string precomputeStr = "";
            // The plan is built only for skills with three or more steps, matching the batch-hint
            // threshold; any exception silently leaves the plan out of the hint.
            if (skill.Steps != null && skill.Steps.Count >= 3)
            {
                try
                {
                    var vals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    if (skill.Parameters != null)
                    {
                        foreach (var kvp in skill.Parameters)
                        {
                            // Json.NET deserializes JSON integers into object as long and decimals
                            // as double, hence these checks; string defaults that parse as numbers
                            // are accepted too, and anything else is left out of the values.
                            if (kvp.Value.Default is double d) { vals[kvp.Key] = d; }
                            else if (kvp.Value.Default is long l) { vals[kvp.Key] = l; }
                            else if (kvp.Value.Default is int i) { vals[kvp.Key] = i; }
                            else if (double.TryParse(kvp.Value.Default?.ToString() ?? "", out var dd)) { vals[kvp.Key] = dd; }
                            else continue;

                            // Apply unit conversion — same as the displayed parameter values
                            var pu = kvp.Value.Unit ?? "";
                            // Plan values get the same mm scaling as the displayed defaults, so
                            // the plan and the parameter line agree.
                            if (pu == "mm" && mmScale != 1.0)
                                vals[kvp.Key] = Math.Round(vals[kvp.Key] * mmScale, 4);
                        }
                    }

                    // Resolve computed expressions
                    if (skill.Computed != null)
                    {
                        // Computed entries are evaluated in dictionary order and each result joins
                        // the values, so a later expression can use an earlier result; one that
                        // cannot be evaluated is skipped.
                        foreach (var ckvp in skill.Computed)
                        {
                            if (TryEvalExpr(ckvp.Value, vals, out double cv))
                                vals[ckvp.Key] = cv;
                        }
                    }

                    // Build steps — skip entries without a tool, keep conditions
                    var precomputeSteps = new JArray();
                    foreach (var s in skill.Steps)
                    {
                        if (string.IsNullOrEmpty(s.Tool)) continue;
                        // The params are converted to a fresh JObject, so resolving expressions in
                        // place leaves the skill's own step definition unchanged.
                        var args = s.Params != null ? JObject.FromObject(s.Params) : new JObject();
                        ResolveTokenExprs(args, vals);
                        var stepConfig = new JObject
                        {
                            ["id"] = s.Id,
                            ["tool"] = s.Tool,
                            ["args"] = args
                        };
                        if (!string.IsNullOrEmpty(s.Condition))
                            stepConfig["condition"] = s.Condition;
                        precomputeSteps.Add(stepConfig);
                    }

                    var planObj = new JObject { ["steps"] = precomputeSteps };
                    // The plan is compact JSON of the form
                    // {"steps":[{"id":…,"tool":…,"args":{…},"condition":…}]}.
                    precomputeStr = "\n[READY-TO-USE PLAN — pass this JSON directly to execute_plan]:\n" + JsonHelper.ToJson(planObj, Formatting.None);
                }
                catch { }
            }

            return $"\n[SKILL: {skill.Name}]\nParameters: {paramStr}{computedStr}\nSteps: {stepFlow}{notesStr}\n{tipsStr}{precomputeStr}";
        }

        // ── Recursively resolve string expressions in args using pre-computed vals ("$..." values are left as-is) ──
        private void ResolveTokenExprs(JToken token, Dictionary<string, double> vals)
        {
            // Walks objects and arrays and replaces every string that evaluates numerically with
            // its value rounded to four decimals; with width=20, "width * 2" becomes 40. Strings
            // starting with "$" and strings that do not evaluate stay as they are, while a numeric
            // string like "5" becomes the number 5.
            if (token is JObject jobj)
            {
                // The properties are copied to a list first because assigning a property value
                // while enumerating the live collection would fail.
                foreach (var prop in jobj.Properties().ToList())
                {
                    if (prop.Value.Type == JTokenType.String)
                    {
                        var s = prop.Value.ToString();
                        if (!s.StartsWith("$") && TryEvalExpr(s, vals, out double v2))
                            jobj[prop.Name] = Math.Round(v2, 4);
                    }
                    else
                        ResolveTokenExprs(prop.Value, vals);
                }
            }
            else if (token is JArray jarr)
            {
                for (int i = 0; i < jarr.Count; i++)
                {
                    if (jarr[i].Type == JTokenType.String)
                    {
                        var s = jarr[i].ToString();
                        if (!s.StartsWith("$") && TryEvalExpr(s, vals, out double v2))
                            jarr[i] = Math.Round(v2, 4);
                    }
                    else
                        ResolveTokenExprs(jarr[i], vals);
                }
            }
        }

        // ── Simple expression evaluator ──

        /// <summary>
        /// Evaluates a simple math expression using resolved values dictionary.
        /// Supports: "1 + extrusionHeight * 2", "sidePlateWidth", "100 / 2"
        /// </summary>
        private static bool TryEvalExpr(string expr, Dictionary<string, double> vals, out double result)
        {
            // Tries, in order, a direct value name, then name substitution followed by a single
            // binary operation, then a precedence-aware chain, then a plain number. Longer names
            // are substituted first so "widthOuter" is not broken by replacing "width" inside it.
            // Numbers are written with the invariant culture so the regexes always see "." as the
            // decimal point.
            result = 0;
            if (string.IsNullOrWhiteSpace(expr) || expr.StartsWith("$"))
                return false;

            // The whole-name lookup ignores case through the dictionary's comparer, but the
            // substitution below uses case-sensitive Replace.
            if (vals.TryGetValue(expr.Trim(), out result))
                return true;

            var substituted = expr;
            foreach (var kvp in vals.OrderByDescending(k => k.Key.Length))
                substituted = substituted.Replace(kvp.Key, kvp.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));

            substituted = substituted.Trim();
            // Handles one operator between two numbers, each optionally negative, so a substituted
            // negative like "10 - -3" gives 13; division by zero returns false.
            var twoOp = Regex.Match(substituted, @"^(-?\d+(?:\.\d+)?)\s*([+\-*/])\s*(-?\d+(?:\.\d+)?)$");
            if (twoOp.Success)
            {
                var a = double.Parse(twoOp.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                var op = twoOp.Groups[2].Value;
                var b = double.Parse(twoOp.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
                switch (op)
                {
                    case "+": result = a + b; return true;
                    case "-": result = a - b; return true;
                    case "*": result = a * b; return true;
                    case "/":
                        if (b == 0) return false;
                        result = a / b; return true;
                }
            }

            if (TryEvalArithmetic(substituted, out result))
                return true;

            if (double.TryParse(substituted, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out result))
                return true;

            return false;
        }

        // Evaluates a chain of numbers joined by + - * / with usual precedence.
        private static bool TryEvalArithmetic(string text, out double result)
        {
            // Applies precedence with two accumulators: "*" and "/" fold into the current term,
            // and "+" or "-" moves it into the sum and starts a new one. Tracing "2 + 3 * 4 - 6 /
            // 2": term 2; +3 gives sum 2, term 3; *4 gives term 12; -6 gives sum 14, term -6; /2
            // gives term -3; result 11. Parentheses are not supported, and division by zero fails
            // the whole evaluation.
            result = 0;
            var m = Regex.Match(text, @"^\s*(-?\d+(?:\.\d+)?)((?:\s*[+\-*/]\s*-?\d+(?:\.\d+)?)+)\s*$");
            if (!m.Success) return false;
            double sum = 0;
            double term = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            foreach (Match om in Regex.Matches(m.Groups[2].Value, @"([+\-*/])\s*(-?\d+(?:\.\d+)?)"))
            {
                var v = double.Parse(om.Groups[2].Value, CultureInfo.InvariantCulture);
                switch (om.Groups[1].Value)
                {
                    case "*": term *= v; break;
                    case "/": if (v == 0) return false; term /= v; break;
                    case "+": sum += term; term = v; break;
                    case "-": sum += term; term = -v; break;
                }
            }
            result = sum + term;
            return true;
        }

        // ── GH Pattern Loading ──────────────────────────────────────────────

        private void LoadGHPatterns()
        {
            // A missing pattern directory returns before logging, so no "Loaded 0" line appears in
            // that case.
            string? resourceDir = FindResourceDir("gh_patterns");
            if (resourceDir == null) return;

            int failCount = 0;
            foreach (var file in Directory.GetFiles(resourceDir, "*.json"))
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var pattern = JsonConvert.DeserializeObject<GHPattern>(json);
                    if (pattern != null)
                        _ghPatterns.Add(pattern);
                }
                catch (Exception) { failCount++; }
            }

            RhinoApp.WriteLine($"[Rhino Elnerio] Loaded {_ghPatterns.Count} GH patterns.");
            if (failCount > 0)
                RhinoApp.WriteLine($"[Rhino Elnerio] WARNING: {failCount} GH pattern files failed to load");
        }

        // ── GH Context Hints (for GH query building) ────────────────────────

        /// <summary>
        /// Returns lightweight context hints for the GH query builder.
        /// Uses cached GH patterns and corrections (no MCP calls) so it's safe
        /// to call from the UI thread during response rendering.
        /// Budget: 1800 chars.
        /// </summary>
        public string? BuildGhContextHints(string userMessage)
        {
            // Combines GH pattern matches with at most two corrections and cuts the joined text to
            // 1800 characters, which can end in the middle of a line; null means nothing matched
            // or an exception occurred.
            try
            {
                EnsureResourcesLoaded();

                var parts = new List<string>();

                // GH pattern matches (no MCP calls — cached only)
                var ghContext = MatchGHPatterns(userMessage);
                if (!string.IsNullOrWhiteSpace(ghContext))
                    parts.Add(ghContext);

                // Corrections matching the message
                var matchedCorrections = CorrectionStore.MatchByMessage(userMessage, maxResults: 2);
                if (matchedCorrections != null && matchedCorrections.Count > 0)
                {
                    var corrCtx = CorrectionStore.FormatForContext(matchedCorrections);
                    if (!string.IsNullOrWhiteSpace(corrCtx))
                        parts.Add(corrCtx);
                }

                if (parts.Count == 0) return null;

                var combined = string.Join("\n", parts);
                return combined.Length > 1800 ? combined.Substring(0, 1800) : combined;
            }
            catch { return null; }
        }


        /// <summary>
        /// Runs only when the message contains one of these words as a whole token. Unlike recipes
        /// and skills, a single keyword hit, including a synonym, qualifies a pattern, and the top
        /// two by score are rendered. Each rendering shows only components whose role is "core" or
        /// "geometry", the first four connections and up to two tips.
        /// </summary>
        private string? MatchGHPatterns(string userMessage)
        {
            if (string.IsNullOrEmpty(userMessage) || _ghPatterns.Count == 0)
                return null;

            var messageLower = userMessage.ToLowerInvariant();
            var msgWords = TokenizeMessage(messageLower);

            // Only inject GH context for parametric requests
            var ghSignals = new[] { "parametric", "grasshopper", "gh", "definition",
                                     "script", "slider", "adjustable" };
            bool hasGhSignal = ghSignals.Any(s => msgWords.Contains(s));
            if (!hasGhSignal) return null;

            // Match patterns by keywords
            var matched = _ghPatterns
                .Select(p => {
                    var score = ExpandKeywords(p.Keywords).Count(kw => KeywordInWords(kw, msgWords));
                    return (Pattern: p, Score: score);
                })
                .Where(x => x.Score >= 1)
                .OrderByDescending(x => x.Score)
                .Take(2)
                .Select(x => x.Pattern)
                .ToList();

            if (matched.Count == 0) return null;

            var context = new List<string>();
            context.Add("\n[GH Pattern References:]");
            foreach (var p in matched)
            {
                context.Add($"  [GH_PATTERN: {p.Name}]");
                context.Add($"  Description: {p.Description}");
                // Show core components only to keep token budget tight
                var coreComponents = p.Components
                    .Where(c => c.Role == "core" || c.Role == "geometry")
                    .Select(c => c.Name)
                    .ToList();
                context.Add($"  Components: {string.Join(" → ", coreComponents)}");
                // Show key connections
                if (p.Connections.Count > 0)
                {
                    var connSummary = string.Join(", ",
                        p.Connections.Take(4).Select(c =>
                            $"{c.From}.{c.FromParam} → {c.To}.{c.ToParam}"));
                    context.Add($"  Key wiring: {connSummary}");
                }
                // Key tips (up to 2)
                for (int i = 0; i < Math.Min(2, p.Tips.Count); i++)
                    context.Add($"  Tip: {p.Tips[i]}");
            }

            return string.Join("\n", context);
        }

        // ── Data models (loaded from JSON resources) ──────────────

        /// <summary>
        /// Snapshot of scene data used by BuildContextFromSnapshot.
        /// Captured on the UI thread before dispatching to a background thread.
        /// </summary>
        public class SceneSnapshot
        {
            /// <summary>
            /// Each field is filled during UI-thread capture. The two JSON fields hold raw
            /// CommandHandler responses, parsed later on the background path.
            /// </summary>
            public string? SceneInfoJson;
            public string? SelectionContext;
            /// <summary>
            /// The list from InferDomainFromScene, with any of "subd", "mesh", "solid" and "curve",
            /// passed to TechniqueStore.MatchByDomain.
            /// </summary>
            public List<string>? DomainHints;
            public string? DocPath;
            public string? ProjectMemoryJson;
        }

        /// <summary>
        /// Deserialized from one JSON file per recipe; the collection properties default to empty
        /// lists, so files that omit them still format without null checks.
        /// </summary>
        private class Recipe
        {
            [JsonProperty("name")] public string Name { get; set; } = "";
            [JsonProperty("keywords")] public List<string> Keywords { get; set; } = new();
            [JsonProperty("steps")] public List<RecipeStep> Steps { get; set; } = new();
            [JsonProperty("tips")] public List<string> Tips { get; set; } = new();
        }

        private class RecipeStep
        {
            [JsonProperty("tool")] public string Tool { get; set; } = "";
            [JsonProperty("purpose")] public string Purpose { get; set; } = "";
            /// <summary>
            /// Only values whose text does not start with "&lt;" are shown, and only the first
            /// three.
            /// </summary>
            [JsonProperty("params_example")] public Dictionary<string, object>? ParamsExample { get; set; }
            [JsonProperty("notes")] public string Notes { get; set; } = "";
        }

        /// <summary>
        /// An Id starting with "_" routes the skill to the primitive table, where it can only be
        /// reached through another step's Uses name.
        /// </summary>
        private class Skill
        {
            [JsonProperty("id")] public string Id { get; set; } = "";
            [JsonProperty("name")] public string Name { get; set; } = "";
            [JsonProperty("keywords")] public List<string> Keywords { get; set; } = new();
            [JsonProperty("categories")] public List<string> Categories { get; set; } = new();
            [JsonProperty("description")] public string Description { get; set; } = "";
            [JsonProperty("parameters")] public Dictionary<string, SkillParam>? Parameters { get; set; }
            /// <summary>
            /// Maps a value name to an expression string evaluated by TryEvalExpr, in dictionary
            /// order, after the parameter defaults are loaded.
            /// </summary>
            [JsonProperty("computed")] public Dictionary<string, string>? Computed { get; set; }
            [JsonProperty("steps")] public List<SkillStep> Steps { get; set; } = new();
            [JsonProperty("tips")] public List<string> Tips { get; set; } = new();
        }

        private class SkillParam
        {
            [JsonProperty("type")] public string Type { get; set; } = "";
            /// <summary>
            /// Typed as object because JSON defaults may be numbers or strings; FormatSkillHint
            /// converts numeric forms to double and scales them when the unit is "mm".
            /// </summary>
            [JsonProperty("default")] public object? Default { get; set; }
            [JsonProperty("unit")] public string? Unit { get; set; }
            [JsonProperty("description")] public string Description { get; set; } = "";
        }

        private class SkillStep
        {
            [JsonProperty("id")] public string Id { get; set; } = "";
            [JsonProperty("tool")] public string Tool { get; set; } = "";
            /// <summary>
            /// String values here may be expressions over parameter and computed names;
            /// ResolveTokenExprs turns those it can evaluate into numbers in the precomputed plan.
            /// </summary>
            [JsonProperty("params")] public Dictionary<string, object>? Params { get; set; }
            [JsonProperty("purpose")] public string Purpose { get; set; } = "";
            /// <summary>
            /// Shown as an "[IF …]" prefix in the hint and copied verbatim as "condition" into the
            /// plan step.
            /// </summary>
            [JsonProperty("condition")] public string? Condition { get; set; }
            [JsonProperty("notes")] public string? Notes { get; set; }
            [JsonProperty("validate")] public SkillValidate? Validate { get; set; }
            /// <summary>
            /// Names a primitive skill Id; when found, the step is shown as that primitive's tool
            /// chain instead of its own tool.
            /// </summary>
            [JsonProperty("uses")] public string? Uses { get; set; }
        }

        private class SkillValidate
        {
            [JsonProperty("check")] public string Check { get; set; } = "";
            [JsonProperty("expect")] public Dictionary<string, object>? Expect { get; set; }
            [JsonProperty("on_fail")] public string OnFail { get; set; } = "";
        }

        private class IntentMapping
        {
            [JsonProperty("category")] public string Category { get; set; } = "";
            [JsonProperty("tool")] public string Tool { get; set; } = "";
        }

        private class GHPattern
        {
            [JsonProperty("name")] public string Name { get; set; } = "";
            [JsonProperty("keywords")] public List<string> Keywords { get; set; } = new();
            [JsonProperty("description")] public string Description { get; set; } = "";
            [JsonProperty("components")] public List<GHPatternComponent> Components { get; set; } = new();
            [JsonProperty("connections")] public List<GHPatternConnection> Connections { get; set; } = new();
            [JsonProperty("tips")] public List<string> Tips { get; set; } = new();
        }

        private class GHPatternComponent
        {
            [JsonProperty("name")] public string Name { get; set; } = "";
            [JsonProperty("nickname")] public string Nickname { get; set; } = "";
            /// <summary>
            /// FormatGHPatterns shows only components whose role is "core" or "geometry" in the
            /// component chain.
            /// </summary>
            [JsonProperty("role")] public string Role { get; set; } = "";
            [JsonProperty("default")] public object? Default { get; set; }
        }

        private class GHPatternConnection
        {
            /// <summary>
            /// Rendered as "From.FromParam → To.ToParam" in the pattern's key-wiring line.
            /// </summary>
            [JsonProperty("from")] public string From { get; set; } = "";
            [JsonProperty("from_param")] public string FromParam { get; set; } = "";
            [JsonProperty("to")] public string To { get; set; } = "";
            [JsonProperty("to_param")] public string ToParam { get; set; } = "";
        }

        /// <summary>
        /// Scale factor to convert metric(mm) values to document native units.
        /// Skill defaults and step params are authored in mm (standard CAD convention).
        /// When the document unit is not mm, multiply by this factor before presenting to the model.
        /// </summary>
        private static readonly Dictionary<string, double> _mmScale = new(StringComparer.OrdinalIgnoreCase)
        {
            { "Millimeters",  1.0 },
            { "Centimeters",  0.1 },
            { "Meters",       0.001 },
            { "Inches",       0.03937007874015748 },
            { "Feet",         0.0032808398950131233 }
        };
    }
}
