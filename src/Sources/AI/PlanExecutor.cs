/*
 * Runs a JSON plan of modeling steps against the active Rhino document inside one undo record,
 * sending each tool call through CommandHandler and returning a JSON summary. Execute resets the
 * per-run state and walks the step array through ExecuteSteps, which sends each entry to the
 * conditional, loop or single-step path. A single step resolves $references against _vars,
 * normalizes argument aliases, dispatches the tool, may attempt auto-recovery, stores the result
 * under its step id, runs quality checks and appends to _log. _vars, _log and the two counters
 * live on the instance and are shared by every nesting level, while a thread-static copy of the
 * log outlives the call for GetLastStepLog. BuildSummary turns the log into the returned object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Interprets AI-generated execution plans as a JSON program.
    /// Supports tool calls, variable references, conditionals, loops, and quality checks.
    ///
    /// Plan format:
    /// {
    ///   "goal": "description",
    ///   "steps": [
    ///     { "id": "s1", "tool": "add_box", "args": {...}, "on_error": "stop|skip|retry" },
    ///     { "id": "s2", "tool": "boolean_difference", "args": { "id": "$s1.id", ... } },
    ///     { "if": "$s2.isSolid == false", "then": [...], "else": [...] },
    ///     { "loop": { "from": 0, "to": 5, "var": "i" }, "steps": [...] }
    ///   ]
    /// }
    /// </summary>
    public class PlanExecutor
    {
        /// <summary>
        /// Only tool steps raise _stepCount, but the limit is checked before every entry, and loop
        /// bodies count once per iteration. For example, a 3-step body looped 20 times throws at
        /// the third step of the 17th iteration, after 50 calls.
        /// </summary>
        private const int MaxSteps = 50;
        private const int MaxLoopIterations = 100;
        /// <summary>
        /// The top level runs at depth 0 and each if or loop body adds 1. A loop inside a
        /// conditional inside a loop would need depth 3 and throws.
        /// </summary>
        private const int MaxNestingDepth = 2;
        private const int MaxRecoveryAttempts = 2;

        /// <summary>
        /// Checked case-insensitively after NormalizeToolName, so different casing still matches.
        /// Including execute_plan keeps a step from dispatching the plan command itself.
        /// </summary>
        private static readonly HashSet<string> BlockedTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "execute_python", "execute_csharp", "run_command", "execute_plan"
        };

        /// <summary>
        /// A failed step using one of these tools ends the plan unless its on_error is "skip".
        /// These tools also get the isSolid, bounding-box and zero-volume quality checks.
        /// </summary>
        private static readonly HashSet<string> BooleanTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "boolean_union", "boolean_difference", "boolean_intersection"
        };

        // Tools that may produce open surfaces
        private static readonly HashSet<string> SurfaceCreationTools = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "add_loft", "sweep1", "sweep2", "revolve", "extrude_curve"
        };

        /// <summary>
        /// Matches one level only: "$s1.id" gives groups "s1" and "id", while "$s1.a.b" matches
        /// just "$s1.a", leaving ".b" as plain text.
        /// </summary>
        private static readonly Regex VarPattern = new Regex(@"\$([a-zA-Z_][a-zA-Z0-9_]*)\.([a-zA-Z_][a-zA-Z0-9_]*)", RegexOptions.Compiled);
        // Special pattern for loop index access: $loop.i
        private static readonly Regex LoopVarPattern = new Regex(@"\$loop\.([a-zA-Z_][a-zA-Z0-9_]*)", RegexOptions.Compiled);
        /// <summary>
        /// Supports only a loop variable times a non-negative literal, such as "$loop.i * 120".
        /// Here the variable name may hold only letters and underscores.
        /// </summary>
        private static readonly Regex MathExprPattern = new Regex(@"\$loop\.([a-zA-Z_]+)\s*\*\s*(\d+(?:\.\d+)?)", RegexOptions.Compiled);

        /// <summary>
        /// One log entry per dispatched tool step, plus synthetic entries with the _fatal, _autofix
        /// and _autocap suffixes.
        /// </summary>
        public class StepResult
        {
            public string StepId;
            public string Tool;
            public bool Success;
            public string Error;
            public string QualityWarning;
            public List<string> CreatedIds;
            public bool Recovered;
            public int DurationMs;
        }

        /// <summary>
        /// Each thread keeps its own last log, so a caller on a different thread from Execute sees
        /// an empty list.
        /// </summary>
        [ThreadStatic]
        private static List<StepResult> _lastStepLog;

        /// <summary>
        /// Access the last execution's step log (for debugging / UI).
        /// </summary>
        public static IReadOnlyList<StepResult> GetLastStepLog()
        {
            // Empty before the first Execute on this thread and also during a run, because Execute
            // sets the field to null when it starts.
            return _lastStepLog ?? (IReadOnlyList<StepResult>)new StepResult[0];
        }

        /// <summary>
        /// Execute a plan (JSON array of steps).
        /// </summary>
        public JObject Execute(JArray steps)
        {
            // The reset lets one instance run several plans, and a new plan cannot reference step
            // results from an earlier run.
            _stepCount = 0;
            _recoveryCount = 0;
            _vars.Clear();
            _log.Clear();
            _lastStepLog = null;

            var doc = BridgeExecution.Document;
            if (doc == null)
            {
                throw new InvalidOperationException(
                    "No active Rhino document. Open or create a document first.");
            }

            // Wrap everything in an undo record — one Cmd+Z reverses all changes
            uint undoSerial = doc.BeginUndoRecord("RhinoElnerio: execute_plan");
            // Any exception from the walk, such as a limit, a blocked tool, an on_error "stop" or
            // a failed boolean, is caught here. The plan then ends early, and the summary is
            // returned instead of the exception. Changes made by earlier steps stay in the
            // document under the same undo record.
            try
            {
                ExecuteSteps(steps, depth: 0);
            }
            catch (Exception ex)
            {
                // Record the failure as the last log entry
                _log.Add(new StepResult
                {
                    StepId = "_fatal",
                    Tool = "execute_plan",
                    Success = false,
                    Error = ex.Message
                });
            }
            finally
            {
                // The snapshot is taken in finally so the log is kept even on a fatal error.
                // Closing the undo record after all auto-cap and recovery calls means one undo
                // reverses them too.
                _lastStepLog = new List<StepResult>(_log);
                doc.EndUndoRecord(undoSerial);
            }

            // The redraw happens after the undo record is closed and runs whether or not the plan
            // failed.
            doc.Views.Redraw();
            return BuildSummary();
        }

        /// <summary>
        /// Keys are step ids, stepId + "_diag" for recovery diagnostics, and "loop_" + variable
        /// name for loop counters. A later step with the same id overwrites the earlier result.
        /// </summary>
        private readonly Dictionary<string, JObject> _vars = new Dictionary<string, JObject>();
        private readonly List<StepResult> _log = new List<StepResult>();
        /// <summary>
        /// This running count of dispatched tool steps covers every nesting level and loop
        /// iteration, and it includes failed steps.
        /// </summary>
        private int _stepCount;
        /// <summary>
        /// Counts recovery attempts that FailureRecovery approved, across the whole run.
        /// </summary>
        private int _recoveryCount;

        // ─── Step execution ───

        private void ExecuteSteps(JArray steps, int depth)
        {
            // Checked on entry, before any step of the nested array runs.
            if (depth > MaxNestingDepth)
            {
                throw new InvalidOperationException(
                    $"Plan nesting depth exceeded (max {MaxNestingDepth}). Flatten the plan.");
            }

            foreach (var stepToken in steps)
            {
                // Checked before every entry, including if and loop entries that do not raise the
                // count themselves.
                if (_stepCount >= MaxSteps)
                {
                    throw new InvalidOperationException(
                        $"Plan step limit exceeded (max {MaxSteps}). Split into multiple plans.");
                }

                var step = stepToken;
                var ifToken = step["if"];
                var loopToken = step["loop"];

                // When an entry has both "if" and "loop", the conditional wins. An entry with
                // neither key is treated as a tool step.
                if (ifToken != null)
                {
                    ExecuteConditional(step, depth);
                }
                else if (loopToken != null)
                {
                    ExecuteLoop(step, depth);
                }
                else
                {
                    ExecuteStep(step);
                }
            }
        }

        private void ExecuteStep(JToken step)
        {
            // Raised before validation, so the "Step N" in error messages is the running position
            // across the whole plan, not the index within the array.
            _stepCount++;

            var toolToken = step["tool"];
            var tool = NormalizeToolName(toolToken?.ToString());
            if (string.IsNullOrEmpty(tool))
            {
                throw new ArgumentException($"Step {_stepCount}: missing 'tool' field.");
            }

            // Security: block dynamic code execution in plans
            if (BlockedTools.Contains(tool))
            {
                throw new InvalidOperationException(
                    $"Step {_stepCount}: '{tool}' is not allowed in plans. " +
                    "Plans can only use named modeling tools.");
            }

            // Without an explicit id, the third dispatched step becomes "step_3" and can be
            // referenced as $step_3.id.
            var stepId = ((step["id"])?.ToString()) ?? $"step_{_stepCount}";
            var rawArgs = (step["args"] as JObject) ?? new JObject();

            // Resolve variable references in args
            JObject args;
            try
            {
                // Resolution runs on a serialized copy, so rawArgs in the plan stays unchanged for
                // later loop iterations.
                args = ResolveVariables(rawArgs);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException)
            {
                // Nothing is stored in _vars for this step, so later references to its id fail as
                // well. Without "stop" the step is simply abandoned, even for boolean tools.
                _log.Add(new StepResult
                {
                    StepId = stepId,
                    Tool = tool,
                    Success = false,
                    Error = "Variable resolution failed: " + ex.Message
                });

                if (((step["on_error"])?.ToString()) == "stop")
                {
                    throw new InvalidOperationException(
                        $"Step '{stepId}' ({tool}) failed: {ex.Message}");
                }
                return;
            }

            // Normalization runs after resolution, so alias fields such as id and cutter_id
            // already hold the concrete object ids.
            NormalizeToolArgs(tool, args);

            // Execute via CommandHandler (pass "plan" as source since these are already-validated internal calls)
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var result = DispatchTool(tool, args);
            sw.Stop();
            // Clamped because ElapsedMilliseconds is a long.
            var durationMs = (int)Math.Min(sw.ElapsedMilliseconds, int.MaxValue);

            // A reply without a "success" key counts as failure.
            var success = result["success"] != null &&
                (bool)result["success"];
            var resultData = (result["result"] as JObject) ?? new JObject();
            // Error text comes from "error" and falls back to "message".
            var error = result["error"]?.ToString() ?? result["message"]?.ToString();

            // Auto-recovery: if tool failed, analyze error and attempt recovery
            var recovered = false;
            // Recovery is attempted only when the failure carries a message. A silent failure goes
            // straight to the on_error handling.
            if (!success && error != null)
            {
                var recoveryResult = TryAutoRecover(tool, args, error, stepId);
                if (recoveryResult != null)
                {
                    // The recovered reply replaces the original entirely. The recorded duration
                    // still covers only the first call.
                    result = recoveryResult;
                    success = true;
                    recovered = true;
                    resultData = (result["result"] as JObject) ?? new JObject();
                    error = null;
                }
            }

            // Store full result regardless of success (so downstream can inspect)
            if (resultData["id"] == null)
            {
                // A one-element "ids" array is copied into "id", so $step.id works. For example,
                // ids ["a"] gives id "a", while two or more ids leave "id" absent.
                if (resultData["ids"] is JArray idsArray && idsArray.Count == 1)
                {
                    resultData["id"] = ((JToken)idsArray[0]).ToString();
                }
            }
            // Stored even when the call failed, so a later conditional can inspect fields of the
            // failed result.
            _vars[stepId] = resultData;

            // Quality check for solid creation tools (only if step didn't fail)
            string qualityWarning = null;
            if (success)
            {
                // The check may add fields to this same stored object and may swap its id for a
                // capped object.
                qualityWarning = RunQualityCheck(tool, resultData, stepId);
            }

            // Entries for _autofix and _autocap are added during recovery and quality checks, so
            // they come before this step's own entry in the log. ExtractIds runs after the quality
            // check, so an auto-capped id appears here too.
            _log.Add(new StepResult
            {
                StepId = stepId,
                Tool = tool,
                Success = success,
                Error = error,
                QualityWarning = qualityWarning,
                CreatedIds = ExtractIds(resultData),
                Recovered = recovered,
                DurationMs = durationMs
            });

            // "skip" continues quietly. "stop", or any failed boolean tool, ends the plan. Any
            // other value, or none, continues to the next step.
            if (!success)
            {
                var onError = step["on_error"]?.ToString();
                if (onError == "skip")
                {
                    return;
                }
                if (onError == "stop" || BooleanTools.Contains(tool))
                {
                    throw new InvalidOperationException($"Step '{stepId}' ({tool}) failed: {error}");
                }
            }
        }

        // ─── Auto-recovery ───

        /// <summary>
        /// Analyze a failed tool call and attempt automatic recovery.
        /// Returns the JObject of the recovered result, or null if recovery failed/not applicable.
        /// </summary>
        private JObject TryAutoRecover(string toolName, JObject args, string error, string stepId)
        {
            // The cap is shared by all steps for the whole run. It counts recovery attempts made,
            // not per-step retries.
            if (_recoveryCount >= MaxLoopIterations)
            {
                return null; // prevent infinite recovery loops
            }

            // Only the returned action's presence and ShouldRetry decide whether recovery
            // proceeds.
            var action = FailureRecovery.Analyze(error, null);
            if (action == null || !action.ShouldRetry)
            {
                return null;
            }

            _recoveryCount++;

            // Clone args for mutation
            var recoveredArgs = (JObject)args.DeepClone();

            // Step 1: run recovery command (e.g., diagnose)
            if (!string.IsNullOrEmpty(action.RecoveryCommand))
            {
                // The diagnostic result is stored under stepId + "_diag", so later steps can
                // reference fields such as $s1_diag.isSolid. A failure here is swallowed.
                try
                {
                    var recoveryName = NormalizeToolName(action.RecoveryCommand);
                    var recoveryArgs = (action.RecoveryParams != null)
                        ? (JObject)((JToken)action.RecoveryParams).DeepClone()
                        : new JObject();

                    NormalizeToolArgs(recoveryName, recoveryArgs);
                    var recoveryResult = DispatchTool(recoveryName, recoveryArgs);
                    var recoveryData = (recoveryResult["result"] as JObject) ?? new JObject();
                    _vars[stepId + "_diag"] = recoveryData;
                }
                catch
                {
                    // Recovery command failed — continue with original retry anyway
                }
            }

            // Step 2: if error indicates open brep → cap planar
            if (error.IndexOf("not solid", StringComparison.OrdinalIgnoreCase) >= 0 ||
                error.IndexOf("not closed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                error.IndexOf("open brep", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The target is taken from the first present field among object_id, id,
                // object_ids[0], first_set[0] and second_set[0]. For a normalized
                // boolean_difference, this is the first object of first_set.
                var objId = recoveredArgs["object_id"]?.ToString()
                         ?? recoveredArgs["id"]?.ToString()
                         ?? recoveredArgs["object_ids"]?.FirstOrDefault()?.ToString()
                         ?? recoveredArgs["first_set"]?.FirstOrDefault()?.ToString()
                         ?? recoveredArgs["second_set"]?.FirstOrDefault()?.ToString();

                if (objId != null)
                {
                    try
                    {
                        var capArgs = new JObject { ["id"] = objId };
                        var capResult = DispatchTool("cap_planar_holes", capArgs);
                        if (capResult["success"] != null && (bool)capResult["success"])
                        {
                            var capId = (capResult["result"] as JObject)?["id"]?.ToString();
                            // The argument is rewritten only when capping produced a new object.
                            // An id that is unchanged or missing leaves the retry arguments as
                            // they were.
                            if (capId != null && capId != objId)
                            {
                                // Update the primary object reference
                                if (recoveredArgs["object_id"] != null)
                                    recoveredArgs["object_id"] = capId;
                                else if (recoveredArgs["id"] != null)
                                    recoveredArgs["id"] = capId;
                                else
                                    UpdateArrayParam(recoveredArgs, objId, capId);
                            }
                            // The _autofix entry is logged as soon as capping succeeds, even if
                            // the retry below then fails.
                            _log.Add(new StepResult
                            {
                                StepId = stepId + "_autofix",
                                Tool = "cap_planar_holes",
                                Success = true,
                                CreatedIds = capId != null ? new List<string> { capId } : new List<string>(),
                                Recovered = true
                            });
                        }
                    }
                    catch
                    {
                        // cap_planar_holes failed — continue with original retry
                    }
                }
            }

            // Step 3: retry original tool with recovered args
            try
            {
                // Arguments are normalized again because capping may have changed them. Only a
                // reply with success true is returned, and anything else, including an exception,
                // yields null.
                NormalizeToolArgs(toolName, recoveredArgs);
                var retryResult = DispatchTool(toolName, recoveredArgs);
                if (retryResult["success"] != null && (bool)retryResult["success"])
                {
                    return retryResult;
                }
            }
            catch
            {
                // Retry failed — recovery not possible
            }

            return null;
        }

        /// <summary>
        /// Update a specific ID in array parameters (first_set, second_set, ids).
        /// </summary>
        private static void UpdateArrayParam(JObject args, string oldId, string newId)
        {
            // Replaces only the first matching element across all array properties, in property
            // order, then stops.
            foreach (var prop in args.Properties())
            {
                if (prop.Value is JArray arr)
                {
                    for (int i = 0; i < arr.Count; i++)
                    {
                        if (arr[i].ToString() == oldId)
                        {
                            arr[i] = newId;
                            return;
                        }
                    }
                }
            }
        }

        // ─── Quality checking ───

        private string RunQualityCheck(string toolName, JObject resultData, string stepId)
        {
            // Tools outside this set return no warning and trigger no get_object_info call. Every
            // later check applies only to tools that pass this filter.
            if (!ToolSets.SolidCreationTools.Contains(toolName))
            {
                return null;
            }

            var id = resultData["id"]?.ToString();
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            try
            {
                var infoArgs = new JObject { ["id"] = id };
                var info = DispatchTool("get_object_info", infoArgs);
                var data = (info["result"] as JObject);

                if (data == null)
                {
                    return "Quality check: could not retrieve object info.";
                }

                // Store quality data in _vars for downstream inspection
                var storedData = _vars.ContainsKey(stepId) ? _vars[stepId] : new JObject();
                if (data["isSolid"] != null) storedData["isSolid"] = data["isSolid"];
                if (data["volume"] != null) storedData["volume"] = data["volume"];
                if (data["area"] != null) storedData["area"] = data["area"];
                // Re-store with extended data
                _vars[stepId] = storedData;

                // Check specific quality concerns
                if (BooleanTools.Contains(toolName))
                {
                    // A missing isSolid counts as not solid. The early return skips the
                    // bounding-box and zero-volume checks for that result.
                    var isSolid = data["isSolid"];
                    if (isSolid == null || !(bool)isSolid)
                    {
                        return $"Warning: {toolName} result is not a closed solid (isSolid=false). " +
                               "Downstream booleans may fail. Consider cap_planar_holes.";
                    }
                }

                // The bounding box is stored only for boolean results that passed the solid check.
                // A failure here is ignored.
                if (BooleanTools.Contains(toolName))
                {
                    // Get bounding box for spatial awareness
                    try
                    {
                        var bboxArgs = new JObject { ["id"] = id };
                        var bboxResult = DispatchTool("get_bounding_box", bboxArgs);
                        var bboxData = bboxResult["result"] as JObject;
                        if (bboxData != null)
                        {
                            storedData["bounding_box"] = bboxData;
                            _vars[stepId] = storedData;
                        }
                    }
                    catch { }
                }

                if (BooleanTools.Contains(toolName) || toolName == "shell" || toolName == "revolve" || toolName == "pipe")
                {
                    // A missing volume becomes -1, so only a reported volume of exactly 0 triggers
                    // the warning.
                    var volume = data["volume"]?.Value<double>() ?? -1;
                    if (volume == 0)
                    {
                        return $"Warning: {toolName} result has zero volume — geometry may be degenerate.";
                    }
                }

                // For surface creation tools, check if result is closed — auto-cap if open
                if (SurfaceCreationTools.Contains(toolName))
                {
                    // A missing isSolid counts as open, so capping is attempted.
                    var isSolid = data["isSolid"]?.Value<bool>() == true;
                    if (!isSolid)
                    {
                        // Auto-cap open surface to prevent boolean failures downstream
                        try
                        {
                            var capArgs = new JObject { ["id"] = id };
                            var capResult = DispatchTool("cap_planar_holes", capArgs);
                            // A successful cap replaces the stored id, so later $step.id
                            // references point to the capped object rather than the open surface.
                            if (capResult["success"] != null && (bool)capResult["success"])
                            {
                                var capId = (capResult["result"] as JObject)?["id"]?.ToString();
                                if (capId != null)
                                {
                                    // Update the step result to point to the capped object
                                    storedData["id"] = capId;
                                    _vars[stepId] = storedData;
                                    storedData["isSolid"] = true;
                                    // Log that capping happened
                                    _log.Add(new StepResult
                                    {
                                        StepId = stepId + "_autocap",
                                        Tool = "cap_planar_holes",
                                        Success = true,
                                        CreatedIds = new List<string> { capId },
                                        Recovered = true
                                    });
                                }
                                // A successful cap that returns no id also suppresses the warning,
                                // but then the stored id is not updated.
                                return null; // Surface was capped — no warning needed
                            }
                        }
                        catch
                        {
                            // Auto-cap failed — fall through to warning
                        }

                        // Reached when capping reported failure or threw.
                        return $"Warning: {toolName} produced open surface (isSolid=false). " +
                               "May need cap_planar_holes.";
                    }
                }
            }
            catch
            {
                // Quality check is best-effort — don't fail the step
            }

            return null;
        }

        // ─── Tool dispatch ───

        private static JObject DispatchTool(string toolName, JObject args)
        {
            // Every internal call, including diagnostics, capping and info lookups, passes through
            // CommandHandler with the "plan" source. A reply that is not valid JSON makes
            // JObject.Parse throw.
            var cmd = new JObject { ["command"] = toolName, ["params"] = args };
            var raw = CommandHandler.Handle(JsonHelper.ToJson(cmd), "plan");
            return JObject.Parse(raw);
        }

        // ─── Conditionals ───

        private void ExecuteConditional(JToken step, int depth)
        {
            // The condition text is evaluated once, before either branch runs.
            var conditionToken = step["if"];
            var condition = conditionToken?.ToString();

            if (string.IsNullOrEmpty(condition))
            {
                throw new ArgumentException("Conditional step missing 'if' expression.");
            }

            var thenSteps = step["then"] as JArray;
            var elseSteps = step["else"] as JArray;

            // When the chosen branch is missing, nothing runs and execution continues with the
            // next entry.
            var conditionMet = EvaluateCondition(condition);

            if (conditionMet && thenSteps != null)
            {
                ExecuteSteps(thenSteps, depth + 1);
            }
            else if (!conditionMet && elseSteps != null)
            {
                ExecuteSteps(elseSteps, depth + 1);
            }
        }

        // ─── Loops ───

        private void ExecuteLoop(JToken step, int depth)
        {
            var loopDef = step["loop"] as JObject;
            if (loopDef == null)
            {
                throw new ArgumentException("Loop step missing 'loop' definition.");
            }

            // Defaults are variable "i", from 0, to 0 and step 1, so a loop without "to" runs zero
            // times. Value<int> throws on values that cannot convert.
            var varName = (loopDef["var"])?.ToString() ?? "i";
            var fromToken = loopDef["from"];
            var from = fromToken != null ? fromToken.Value<int>() : 0;
            var toToken = loopDef["to"];
            var to = toToken != null ? toToken.Value<int>() : 0;
            var stepToken = loopDef["step"];
            var stepVal = stepToken != null ? stepToken.Value<int>() : 1;
            // A zero or negative step would never reach "to", so it is forced to 1.
            if (stepVal <= 0)
            {
                stepVal = 1;
            }

            var steps = step["steps"] as JArray;
            if (steps == null)
            {
                throw new ArgumentException("Loop step missing 'steps' array.");
            }

            var iterationCount = 0;
            // The range is half-open: from 0, to 5, step 2 gives i = 0, 2 and 4, which is three
            // iterations.
            for (var i = from; i < to; i += stepVal)
            {
                // Checked before each iteration, so exactly 100 iterations are allowed.
                if (iterationCount >= MaxLoopIterations)
                {
                    throw new InvalidOperationException(
                        $"Loop iteration limit exceeded (max {MaxLoopIterations}).");
                }

                // Store loop variable
                _vars["loop_" + varName] = new JObject { ["value"] = i };

                // The body reuses the same step ids on every iteration, so each iteration
                // overwrites the previous results in _vars. The loop variable stays in _vars after
                // the loop ends.
                ExecuteSteps(steps, depth + 1);
                iterationCount++;
            }
        }

        // ─── Tool name normalization ───

        private static string NormalizeToolName(string toolName)
        {
            // Maps two alias names to their tool names. Any other name, including null, passes
            // through unchanged.
            if (string.Equals(toolName, "loft_curves", StringComparison.OrdinalIgnoreCase))
            {
                return "add_loft";
            }

            if (string.Equals(toolName, "add_interpolated_curve", StringComparison.OrdinalIgnoreCase))
            {
                return "add_interp_curve";
            }

            return toolName;
        }

        // ─── Tool arg normalization ───

        private static void NormalizeToolArgs(string toolName, JObject args)
        {
            // boolean_union uses a single "ids" list and is handled separately below.
            var isBooleanOp = string.Equals(toolName, "boolean_difference", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(toolName, "boolean_intersection", StringComparison.OrdinalIgnoreCase);

            if (isBooleanOp)
            {
                // Accept "id"/"cutter_id" as aliases for first_set/second_set
                if (args["first_set"] == null && args["id"] != null && args["cutter_id"] != null)
                {
                    args["first_set"] = new JArray(args["id"].ToString());
                    args["second_set"] = new JArray(args["cutter_id"].ToString());
                    args.Remove("id");
                    args.Remove("cutter_id");
                }
                // Accept "ids" for first_set (2 elements = first_set + second_set)
                else if (args["first_set"] == null)
                {
                    var idsArray = args["ids"] as JArray;
                    // Only exactly two ids are split. Other counts leave "ids" for the tool to
                    // handle.
                    if (idsArray != null && idsArray.Count == 2)
                    {
                        args["first_set"] = new JArray(idsArray[0].ToString());
                        args["second_set"] = new JArray(idsArray[1].ToString());
                        args.Remove("ids");
                    }
                }

                // Ensure scalar IDs are wrapped in arrays (LLMs often pass string instead of [id])
                foreach (var setKey in new[] { "first_set", "second_set" })
                {
                    // For example, first_set "abc" becomes ["abc"].
                    if (args[setKey] != null && args[setKey].Type == JTokenType.String)
                    {
                        args[setKey] = new JArray(args[setKey].ToString());
                    }
                }
            }

            var isUnionOp = string.Equals(toolName, "boolean_union", StringComparison.OrdinalIgnoreCase);
            if (isUnionOp && args["ids"] != null && args["ids"].Type == JTokenType.String)
            {
                args["ids"] = new JArray(args["ids"].ToString());
            }

            // cap_planar_holes accepts "object_id" (used elsewhere like chamfer/fillet_edges)
            if (string.Equals(toolName, "cap_planar_holes", StringComparison.OrdinalIgnoreCase))
            {
                // An existing "id" wins. object_id is copied, not removed.
                if (args["id"] == null)
                {
                    if (args["object_id"] != null)
                    {
                        args["id"] = args["object_id"];
                    }
                    else
                    {
                        // Also accept object_ids array (first element)
                        var idsArray = args["object_ids"];
                        var firstId = idsArray?.FirstOrDefault();
                        if (firstId != null)
                        {
                            args["id"] = firstId.ToString();
                        }
                    }
                }
            }
        }

        // ─── Variable resolution ───

        /// <summary>
        /// Replace $stepId.field or $loop.varName references in JSON args.
        /// Handles strings that represent references (full value replacement).
        /// </summary>
        private JObject ResolveVariables(JObject args)
        {
            // Substitution works on the serialized text, so references are replaced inside any
            // string, however deeply nested in objects or arrays.
            var json = JsonHelper.ToJson(args);

            // Handle multiplication expressions first: $loop.i * 120
            json = MathExprPattern.Replace(json, match =>
            {
                var varName = match.Groups[1].Value;
                if (!double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var multiplier))
                {
                    return match.Value; // malformed multiplier → leave placeholder for later error
                }
                var loopKey = "loop_" + varName;
                if (_vars.TryGetValue(loopKey, out var loopData))
                {
                    // An unknown loop variable leaves the expression unchanged for the later
                    // passes.
                    var val = loopData["value"]?.Value<double>() ?? 0;
                    return (val * multiplier).ToString("G", CultureInfo.InvariantCulture);
                }
                return match.Value;
            });

            // Handle direct loop variable references: $loop.i (no math)
            json = LoopVarPattern.Replace(json, match =>
            {
                var varName = match.Groups[1].Value;
                var loopKey = "loop_" + varName;
                if (_vars.TryGetValue(loopKey, out var loopData))
                {
                    // The integer is inserted as text, so "$loop.i" with i = 2 becomes the string
                    // "2".
                    return loopData["value"]?.ToString() ?? "0";
                }
                // A $loop.x left here reaches VarPattern, which finds no step named "loop" and
                // throws.
                return match.Value; // not a loop var — leave for step pattern below
            });

            // Handle $stepId.field references
            json = VarPattern.Replace(json, match =>
            {
                var refKey = match.Groups[1].Value;
                var fieldPath = match.Groups[2].Value;

                // special handling for $loop references
                if (refKey == "loop")
                {
                    var loopKey = "loop_" + fieldPath;
                    if (_vars.TryGetValue(loopKey, out var loopData))
                    {
                        return loopData["value"]?.ToString() ?? "0";
                    }
                }

                // Resolve from _vars
                if (!_vars.TryGetValue(refKey, out var sourceData))
                {
                    throw new ArgumentException(
                        $"Variable reference '${refKey}.{fieldPath}' — " +
                        "step '" + refKey + "' not found. Check that the step ID is defined before this reference.");
                }

                // Only top-level fields of the stored step result can be read.
                var value = sourceData[fieldPath];
                if (value == null)
                {
                    throw new ArgumentException(
                        $"Variable reference '${refKey}.{fieldPath}' — " +
                        "field '" + fieldPath + "' not found in step result. " +
                        $"Available fields: {string.Join(", ", sourceData.Properties().Select(p => p.Name))}");
                }

                // If value is a string, return it directly (avoid double-quoting)
                if (value.Type == JTokenType.String)
                {
                    // A string value is inserted without quotes into the surrounding string, so
                    // "$s1.id" becomes the id, and "cut $s1.id" keeps its prefix.
                    return value.ToString();
                }

                // A quoted string holding only the reference takes the raw JSON value
                var end = match.Index + match.Length;
                // When the reference is the entire quoted string, such as "$s1.volume" with 12.5,
                // markers are added. The pass below then strips the quotes together with the
                // markers, so the value becomes the number 12.5 rather than a string. Objects such
                // as a bounding box are inserted the same way.
                if (match.Index > 0 && json[match.Index - 1] == '"' && end < json.Length && json[end] == '"')
                {
                    return "\u0001" + JsonHelper.ToJson(value) + "\u0001";
                }

                // Inside a longer string, the raw JSON is spliced in as text. For example, "vol
                // $s1.volume" becomes "vol 12.5".
                return JsonHelper.ToJson(value);
            });

            json = json.Replace("\"\u0001", string.Empty).Replace("\u0001\"", string.Empty);
            return JObject.Parse(json);
        }

        // ─── Conditional evaluation ───

        /// <summary>
        /// Evaluate a basic condition like "$s1.isSolid == false" or "$loop.i > 3".
        /// Supports: ==, !=, >, <, >=, <=
        /// </summary>
        private bool EvaluateCondition(string condition)
        {
            // Find operator
            string op = null;
            var operatorIndex = -1;
            string[] operators = { "==", "!=", ">=", "<=", ">", "<" };
            // Operators are tried in list order, not by position, and the first one found wins.
            // Listing ">=" and "<=" before ">" and "<" stops ">=" from splitting as ">" followed
            // by "=3".
            foreach (var possibleOp in operators)
            {
                var idx = condition.IndexOf(possibleOp, StringComparison.Ordinal);
                // An index above 0 requires text before the operator, so a condition starting with
                // an operator counts as invalid.
                if (idx > 0)
                {
                    op = possibleOp;
                    operatorIndex = idx;
                    break;
                }
            }

            if (op == null)
            {
                throw new ArgumentException($"Invalid condition: '{condition}'. Use ==, !=, >, <, >=, <=");
            }

            var left = condition.Substring(0, operatorIndex).Trim();
            var right = condition.Substring(operatorIndex + op.Length).Trim();

            // Resolve left side
            var leftResolved = ResolveConditionValue(left);
            var rightResolved = right;

            // Compare based on operator
            switch (op)
            {
                case "==":
                    // Equality compares text without case, so a resolved bool "False" equals the
                    // literal "false".
                    return string.Equals(leftResolved, rightResolved, StringComparison.OrdinalIgnoreCase);
                case "!=":
                    return !string.Equals(leftResolved, rightResolved, StringComparison.OrdinalIgnoreCase);
                case ">":
                case "<":
                case ">=":
                case "<=":
                    // If either side is not a number under invariant culture, the comparison is
                    // false, whatever the operator.
                    if (double.TryParse(leftResolved, NumberStyles.Float, CultureInfo.InvariantCulture, out var leftNum) &&
                        double.TryParse(rightResolved, NumberStyles.Float, CultureInfo.InvariantCulture, out var rightNum))
                    {
                        switch (op)
                        {
                            case ">": return leftNum > rightNum;
                            case "<": return leftNum < rightNum;
                            case ">=": return leftNum >= rightNum;
                            case "<=": return leftNum <= rightNum;
                        }
                    }
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the first VarPattern match, converted to invariant text. An unknown step returns
        /// the expression itself instead of throwing, and a missing field returns "null". For
        /// example, $s1.isSolid with false gives "False".
        /// </summary>
        private string ResolveConditionValue(string expr)
        {
            // If it's a variable reference like $s1.isSolid, resolve it
            var varMatch = VarPattern.Match(expr);
            if (varMatch.Success)
            {
                var refKey = varMatch.Groups[1].Value;
                var fieldPath = varMatch.Groups[2].Value;
                // $loop.i is redirected to the loop_i entry's "value" field.
                if (refKey == "loop" && _vars.ContainsKey("loop_" + fieldPath))
                {
                    refKey = "loop_" + fieldPath;
                    fieldPath = "value";
                }
                if (_vars.TryGetValue(refKey, out var data))
                {
                    var val = data[fieldPath];
                    return val is JValue jv ? Convert.ToString(jv.Value, CultureInfo.InvariantCulture) : val?.ToString() ?? "null";
                }
            }

            // Otherwise treat as literal
            return expr;
        }

        // ─── Helpers ───

        private static List<string> ExtractIds(JObject result)
        {
            // A result with "id" and a one-element "ids" (which ExecuteStep produces) lists the
            // same id twice.
            var ids = new List<string>();
            if (result["id"] != null)
            {
                ids.Add(result["id"].ToString());
            }
            if (result["ids"] is JArray idsArray)
            {
                ids.AddRange(idsArray.Select(token => token.ToString()));
            }
            return ids;
        }

        private JObject BuildSummary()
        {
            // The counts cover every log entry, including _fatal, _autofix and _autocap. So
            // steps_executed can differ from the number of dispatched steps.
            var successCount = _log.Count(r => r.Success);
            var failCount = _log.Count(r => !r.Success);
            var recoveredCount = _log.Count(r => r.Recovered);
            var warnings = _log.Where(r => r.QualityWarning != null).ToList();
            // Ids are concatenated in log order, and duplicates are kept.
            var ids = _log.SelectMany(r => r.CreatedIds ?? new List<string>()).ToList();

            var stepsDetail = new JArray();
            foreach (var r in _log)
            {
                var stepObj = new JObject
                {
                    ["step"] = r.StepId,
                    ["tool"] = r.Tool,
                    ["success"] = r.Success
                };
                // The error is included only for failed entries. A recovered step has a null
                // error.
                if (!r.Success && r.Error != null)
                {
                    stepObj["error"] = r.Error;
                }
                if (r.QualityWarning != null)
                {
                    stepObj["warning"] = r.QualityWarning;
                }
                if (r.Recovered)
                {
                    stepObj["auto_recovered"] = true;
                }
                if (r.CreatedIds != null && r.CreatedIds.Count > 0)
                {
                    stepObj["ids"] = new JArray(r.CreatedIds);
                }
                stepsDetail.Add(stepObj);
            }

            var result = new JObject
            {
                ["steps_executed"] = _log.Count,
                ["steps_succeeded"] = successCount,
                ["steps_failed"] = failCount,
                ["object_ids"] = new JArray(ids),
                ["steps"] = stepsDetail
            };

            // These keys appear only when nonzero, so consumers must treat their absence as zero
            // or none.
            if (recoveredCount > 0)
            {
                result["steps_auto_recovered"] = recoveredCount;
            }

            if (warnings.Count > 0)
            {
                var warningsArray = new JArray();
                foreach (var w in warnings)
                {
                    warningsArray.Add(w.StepId + ": " + w.QualityWarning);
                }
                result["quality_warnings"] = warningsArray;
            }

            return result;
        }
    }
}
