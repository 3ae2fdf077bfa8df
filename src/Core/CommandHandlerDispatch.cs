using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace RhinoElnerio
{
    public static partial class CommandHandler
    {
        /// <summary>
        /// Tool-name to allowed-parameter-name lookup read by the strict parameter check in
        /// HandleScoped; a tool with no entry here is not strictly checked at all.
        /// </summary>
        private static Dictionary<string, HashSet<string>> AllowedParams => _allowedParamsCache.Value;

        /// <summary>Build the per-tool allowed-parameter dictionary from the canonical ToolDefinitions schemas.</summary>
        private static Dictionary<string, HashSet<string>> BuildAllowedParams()
        {
            // Case-insensitive keys, so "Add_Box" and "add_box" share one entry; a duplicate tool
            // name overwrites the earlier entry because assignment is used below.
            var map = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var tools = RhinoElnerio.AI.ToolDefinitions.GetAll();
                // The cast throws for any element that is not a JObject; the catch below then
                // keeps whatever entries were built before that element.
                foreach (JObject tool in tools)
                {
                    var name = tool?["name"]?.ToString();
                    if (string.IsNullOrEmpty(name)) continue;

                    var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // A tool whose schema has no properties object still gets an entry, but its
                    // set is empty, so under strict validation every supplied parameter for it is
                    // rejected.
                    var props = tool?["input_schema"]?["properties"] as JObject;
                    if (props != null)
                    {
                        foreach (var p in props.Properties())
                            allowed.Add(p.Name);
                    }
                    map[name] = allowed;
                }
            }
            catch (Exception)
            {
                // ToolDefinitions is the source of truth; if it throws we still want a working dispatcher.
            }
            // On an exception the map is returned partially filled; tools missing from it fall
            // through the TryGetValue in HandleScoped and skip the strict check.
            return map;
        }

        private static string HandleScoped(string json, string source)
        {
	            // Timing covers parsing, the gates, the handler and result normalization; the
	            // elapsed milliseconds go to every log call in both the success and exception
	            // paths.
	            var sw = Stopwatch.StartNew();
	            // Declared outside the try so the catch block can still log them; commandName
	            // stays null if parsing fails, and is then logged as "unknown".
	            string commandName = null;
	            JObject paramsObj = null;
            bool background = false;
            var watchSession = WatchCommands.CurrentSession; // a call that starts watch mode is not part of its session

            try
            {
                // Malformed JSON, or a top-level array, throws here and is reported through the
                // catch as a typed error rather than escaping to the transport.
                var parsedCommand = JObject.Parse(json);
                commandName = parsedCommand["command"]?.ToString();
                // Missing or explicit null params are accepted; an array, string or number is
                // rejected with INVALID_PARAMS before the command name is even checked.
                if (parsedCommand["params"] != null &&
                    parsedCommand["params"].Type != JTokenType.Null &&
                    !(parsedCommand["params"] is JObject))
                {
                    return RequestLedger.Failure("INVALID_PARAMS", "params must be an object.");
                }

                // Normalizing to an empty object means validation, the strict check and handlers
                // never receive a null params object.
                paramsObj = parsedCommand["params"] as JObject ?? new JObject();

                if (string.IsNullOrEmpty(commandName))
                    return Error("Missing 'command' field.");

                // Some LLMs wrap Rhino tool names with MCP wrapper prefixes, accept both forms.
                // Claude Code: mcp__rhino__execute_python → execute_python
                if (commandName.StartsWith("mcp__rhino__"))
                    commandName = commandName.Substring("mcp__rhino__".Length);
                else if (commandName.StartsWith("mcp_rhino_"))
                    commandName = commandName.Substring("mcp_rhino_".Length);

                // Prefix stripping must happen before this lookup; for example "mcp_rhino_add_box"
                // is looked up as "add_box".
                if (!_handlers.TryGetValue(commandName, out var handler))
                    return Error($"Unknown command: '{commandName}'");

                // Background polls still run normally but skip all session, watch, telemetry and
                // learner logging below.
                background = IsBackgroundPoll(commandName, parsedCommand["background"]);

                // A non-null contract result is serialized as-is and returned without running any
                // later gate or the handler.
                var validationError = ToolContracts.Validate(commandName, paramsObj);
                if (validationError != null)
                    return JsonConvert.SerializeObject(validationError);

                // Only the first unknown property, in the object's own property order, is
                // reported; the remaining ones are not examined.
                if (StrictParamValidationTools.Contains(commandName))
                {
                    if (AllowedParams.TryGetValue(commandName, out var allowed))
                    {
                        foreach (var prop in paramsObj.Properties())
                        {
                            if (!allowed.Contains(prop.Name))
                                return UnknownParameterError(commandName, prop.Name, prop.Value, allowed);
                        }
                    }
                }

                // The gates run in this order (Grasshopper, script setting, read-only, document
                // ownership) and each returns before the handler runs, so a blocked request has no
                // effect on the document.
                if (GrasshopperCommands.Contains(commandName) && !IsGrasshopperLoaded())
                    return Error("Grasshopper is not open. Please open Grasshopper in Rhino first (command: _Grasshopper), then retry. Do NOT use Grasshopper tools when Grasshopper is closed — it will crash Rhino. Use direct modeling tools (add_box, extrude_curve, boolean_union, execute_python, etc.) instead.");

                if (ScriptExecutionCommands.Contains(commandName) &&
                    !RhinoElnerio.AI.AIConfig.Load().ScriptExecutionEnabled)
                    return Error("Script execution is disabled in Settings. Use named modeling tools instead (add_box, extrude_curve, boolean_union, etc.). The user has chosen secure mode with no arbitrary code execution.");

                // In read-only sessions only tools listed in ConsultToolNames may run; all others
                // are refused with READ_ONLY_POLICY.
                if (BridgeExecution.IsReadOnly &&
                    !RhinoElnerio.AI.ToolDefinitions.ConsultToolNames.Contains(commandName))
                    return RequestLedger.Failure("READ_ONLY_POLICY", "This session permits inspection only.");

                // Non-consult tools must own the document for writing; EnsureUndo is only invoked
                // when a current turn exists, because of the null-conditional call.
                if (!RhinoElnerio.AI.ToolDefinitions.ConsultToolNames.Contains(commandName))
                {
                    if (!DocumentTurn.CanWrite(Doc, BridgeExecution.CurrentTurn))
                        return RequestLedger.Failure(
                            "DOCUMENT_BUSY",
                            "An Elnerio panel turn owns this document. Wait for it to finish or stop it; this request was not executed.");
                    BridgeExecution.CurrentTurn?.EnsureUndo();
                }

                // Stats are cleared before the handler runs so the later Consume call reports only
                // this call's Grasshopper solves.
                if (RhinoElnerio.AI.McpTelemetryBridge.IsGhQualityCommand(commandName))
                    RhinoElnerio.AI.GhSolveStats.Clear();

                // Read-only tools run outside any undo record.
                object result;
                // Three execution paths: read-only tools run without an undo record, batch
                // execution runs without a nested per-tool record, and everything else gets its
                // own record.
                if (ReadOnlyCommands.Contains(commandName))
                    result = handler(paramsObj);
                else if (SuppressPerToolUndo)
                    // Batch plans keep one execution record; a second per-tool record would be nested.
                    result = handler(paramsObj);
                else
                {
                    // The document is captured once so the begin and end calls of the undo record
                    // target the same document even if Doc would resolve differently later.
                    var undoDoc = Doc;
                    // A return of 0 means no record was opened, so the finally skips
                    // EndUndoRecord; the finally closes the record even when the handler throws.
                    var undoRecord = undoDoc.BeginUndoRecord($"RhinoElnerio: {commandName}");
                    try { result = handler(paramsObj); }
                    finally
                    {
                        if (undoRecord != 0) undoDoc.EndUndoRecord(undoRecord);
                    }
                }

                // Handler results are read through a JObject view; a null result, or one that
                // converts to an array or primitive value, becomes an empty object and so counts
                // as a success.
                var resultJson = result == null
                    ? null
                    : JToken.FromObject(result) as JObject;
                if (resultJson == null)
                    resultJson = new JObject();
                // Normalize every handler exit to the Request ledger contract before transport serializes it.
                var outcomeValue = resultJson["outcome"]?.ToString();
                // An explicit terminal outcome forces failure regardless of other fields; for
                // example {"steps_failed":2} without an outcome yields success false, outcome
                // "partial" and errorCode PARTIAL_RESULT.
                var isTerminal = outcomeValue == "partial" ||
                                 outcomeValue == "failed" ||
                                 outcomeValue == "unknown";
                // Success needs all four conditions: no terminal outcome, "success" not false
                // (absent counts as true), an empty or absent "error", and zero or absent
                // "steps_failed".
                bool success = !isTerminal &&
                    (resultJson["success"]?.Value<bool>() ?? true) &&
                    string.IsNullOrEmpty(resultJson["error"]?.ToString()) &&
                    (resultJson["steps_failed"]?.Value<int>() ?? 0) == 0;
                var failure = success
                    ? null
                    : "Operation has incomplete or failed work. Inspect the retained result; do not replay the whole request.";
                sw.Stop();

                if (!background)
                {
                    SessionLogger.Instance?.LogToolCall(commandName, paramsObj, success, failure, sw.ElapsedMilliseconds);
                    watchSession?.LogToolCall(commandName, paramsObj, failure, success);
                    // Grasshopper solve stats are attached only for the "mcp_socket" source, and
                    // only when the command itself is a GH quality command or an execute_plan
                    // whose last step log contains one.
                    var mcpGhStats = string.Equals(source, "mcp_socket", StringComparison.OrdinalIgnoreCase) &&
                        (RhinoElnerio.AI.McpTelemetryBridge.IsGhQualityCommand(commandName) ||
                         (commandName == "execute_plan" &&
                          RhinoElnerio.AI.PlanExecutor.GetLastStepLog().Any(step =>
                              RhinoElnerio.AI.McpTelemetryBridge.IsGhQualityCommand(step.Tool))))
                        ? RhinoElnerio.AI.GhSolveStats.Consume()
                        : null;
                    RhinoElnerio.AI.McpTelemetryBridge.RecordToolCall(
                        source,
                        commandName,
                        paramsObj,
                        success,
                        success ? null : "PARTIAL_RESULT",
                        failure,
                        sw.ElapsedMilliseconds,
                        mcpGhStats);
                    RhinoElnerio.AI.McpSessionLearner.RecordToolCall(
                        source, commandName, paramsObj, success,
                        success ? null : "PARTIAL_RESULT", failure, sw.ElapsedMilliseconds);
                }

                // The untouched handler result is returned, not the normalized JObject; outcome
                // keeps the handler's own value when present and otherwise is derived from
                // success.
                return JsonConvert.SerializeObject(new
                {
                    success,
                    result,
                    outcome = outcomeValue ?? (success ? "succeeded" : "partial"),
                    message = failure,
                    errorCode = success ? null : "PARTIAL_RESULT",
                    retryable = false
                });
            }
            catch (Exception ex)
            {
                // The clear here discards stats gathered by a failed Grasshopper call so a later
                // call cannot consume them.
                sw.Stop();
                if (RhinoElnerio.AI.McpTelemetryBridge.IsGhQualityCommand(commandName) ||
                    (commandName == "execute_plan" &&
                     RhinoElnerio.AI.PlanExecutor.GetLastStepLog().Any(step =>
                         RhinoElnerio.AI.McpTelemetryBridge.IsGhQualityCommand(step.Tool))))
                    RhinoElnerio.AI.GhSolveStats.Clear();
                // Message prefixes take precedence over ClassifyError; for example an exception
                // whose message starts with "DOCUMENT_CLOSED:" is reported as DOCUMENT_CLOSED
                // whatever its type.
                var typedErrorCode = ex.Message.StartsWith("DOCUMENT_CHANGED:", StringComparison.Ordinal)
                    ? "DOCUMENT_CHANGED"
                    : ex.Message.StartsWith("DOCUMENT_CLOSED:", StringComparison.Ordinal)
                        ? "DOCUMENT_CLOSED"
                        : ClassifyError(ex);
                if (!background)
                {
                    SessionLogger.Instance?.LogToolCall(commandName ?? "unknown", paramsObj, false, ex.Message, sw.ElapsedMilliseconds);
                    watchSession?.LogToolCall(commandName ?? "unknown", paramsObj, ex.Message, false);
                    RhinoElnerio.AI.McpTelemetryBridge.RecordToolCall(
                        source,
                        commandName ?? "unknown",
                        paramsObj,
                        false,
                        typedErrorCode,
                        ex.Message,
                        sw.ElapsedMilliseconds,
                        null);
                    RhinoElnerio.AI.McpSessionLearner.RecordToolCall(
                        source, commandName ?? "unknown", paramsObj, false,
                        typedErrorCode, ex.Message, sw.ElapsedMilliseconds);
                }
                // retryAfterSeconds carries whatever a handler stored under "retry_after_seconds"
                // in the exception's Data, and is null when nothing was stored.
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    message = ex.Message,
                    errorCode = typedErrorCode,
                    errorClass = RhinoElnerio.AI.ToolErrorClassifier.Classify(ex.Message),
                    recoveryHint = RhinoElnerio.AI.ToolErrorClassifier.RecoveryHint(ex.Message),
                    retryAfterSeconds = ex.Data["retry_after_seconds"]
                });
            }
        }

        /// <summary>
        /// Builds a structured "unknown parameter" error.
        /// </summary>
        private static string UnknownParameterError(string toolName, string paramName, JToken paramValue, HashSet<string> allowed)
        {
            // The hint is optional; when SuggestForUnknownParam returns null, the message lists
            // only the valid names.
            var hint = SuggestForUnknownParam(toolName, paramName, paramValue);
            // Sorting case-insensitively gives a stable, readable list, e.g.
            // {"radius","Center","height"} becomes [Center, height, radius].
            var sorted = allowed.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();
            var msg = $"Unknown parameter '{paramName}' for tool '{toolName}'. " +
                      $"Valid parameters: [{string.Join(", ", sorted)}].";
            if (!string.IsNullOrEmpty(hint))
                msg += " " + hint;
            return JsonConvert.SerializeObject(new
            {
                success = false,
                message = msg,
                errorCode = "UNKNOWN_PARAMETER",
                tool = toolName,
                invalidParameter = paramName,
                validParameters = sorted,
                hint = hint
            });
        }

        /// <summary>Best-effort suggestion when a model invents a flag that semantically already exists elsewhere.</summary>
        private static string SuggestForUnknownParam(string toolName, string paramName, JToken paramValue)
        {
            // Only string values are inspected; for a number or object value v is empty, so only
            // the parameter name can trigger the selection hint.
            var p = (paramName ?? "").ToLowerInvariant();
            var v = paramValue != null && paramValue.Type == JTokenType.String ? paramValue.ToString().ToLowerInvariant() : "";

            // filter_objects has no selection predicate. Steer to the selection tool.
            if (string.Equals(toolName, "filter_objects", StringComparison.OrdinalIgnoreCase))
            {
                // Matches either a selection-like parameter name or a selection-like string value;
                // for example {"filter_type":"selected"} on filter_objects returns the
                // get_selected_objects hint.
                if (p == "filter_type" || p == "selection" || p == "selected" || p == "is_selected"
                    || p == "picked" || p == "highlighted"
                    || v.Contains("select") || v == "picked" || v == "highlight" || v == "highlighted")
                {
                    return "filter_objects does not support a selection filter. For the current selection call get_selected_objects (no parameters).";
                }
            }

            // A parameter named after a registered handler is treated as a tool name the model
            // passed by mistake; this check runs for every tool, not just filter_objects.
            if (!string.IsNullOrEmpty(paramName) && _handlers.ContainsKey(paramName))
            {
                return $"'{paramName}' is the name of a tool, not a parameter of '{toolName}'. " +
                       $"Call '{paramName}' directly.";
            }
            return null;
        }

        /// <summary>
        /// Rules are tried in order and the first match wins; the substring rules above the type
        /// checks use the lowercased message, while the ArgumentException rules below are
        /// case-sensitive.
        /// </summary>
        private static string ClassifyError(Exception ex)
        {
            var m = (ex.Message ?? "").ToLowerInvariant();
            if (RhinoElnerio.AI.ToolErrorClassifier.Classify(ex.Message) == "runtime_unavailable")
                return "RUNTIME_UNAVAILABLE";
            if (m.Contains("missing required import")) return "MISSING_IMPORT";
            if (m.Contains("disallowed operation") ||
                m.Contains("disallowed import")) return "SANDBOX_VIOLATION";
            if (m.Contains("python script execution failed")) return "SCRIPT_FAILED";
            // Worked cases: FindObjectOrThrow's "Object not found: ..." gives OBJECT_NOT_FOUND,
            // its "Object '...' is BrepObject, expected CurveObject." gives TYPE_MISMATCH, and
            // Require's "Missing required parameter" gives INVALID_PARAMS.
            if (ex is ArgumentException argEx)
            {
                var am = argEx.Message;
                if (am.Contains("not found") || am.Contains("does not exist")) return "OBJECT_NOT_FOUND";
                if (am.Contains("expected") && am.Contains("Object")) return "TYPE_MISMATCH";
                return "INVALID_PARAMS";
            }
            if (ex is InvalidOperationException) return "OPERATION_FAILED";
            if (ex is TimeoutException) return "TIMEOUT";
            return "INTERNAL_ERROR";
        }

        // ---- Meta-tool dispatchers ----
        private static object ExecuteToolDispatch(JObject p)
        {
            // Meta-tool entry: the wrapped tool name comes from tool_name and its parameters from
            // arguments, which become an empty object when absent or not an object.
            var toolName = p["tool_name"]?.ToString();
            if (string.IsNullOrEmpty(toolName))
                throw new ArgumentException("Missing required parameter: 'tool_name'");

            var toolParams = p["arguments"] as JObject ?? new JObject();

            // Errors are returned as parsed JObjects rather than thrown; because Error sets
            // outcome "failed", the outer HandleScoped normalization reports them as failures.
            if (!_handlers.TryGetValue(toolName, out var toolHandler))
                return JObject.Parse(Error($"Unknown tool: '{toolName}'. Use discover_tools to see available tools."));

            // The wrapped tool goes through the same policy checks as a direct call.
            var validationError = ToolContracts.Validate(toolName, toolParams);
            if (validationError != null)
                return validationError;

            // Unlike HandleScoped, this path does no MCP prefix stripping and no strict
            // unknown-parameter check before these gates.
            if (GrasshopperCommands.Contains(toolName) && !IsGrasshopperLoaded())
                return JObject.Parse(Error("Grasshopper is not open. Please open Grasshopper in Rhino first (command: _Grasshopper), then retry. Do NOT use Grasshopper tools when Grasshopper is closed — it will crash Rhino. Use direct modeling tools (add_box, extrude_curve, boolean_union, execute_python, etc.) instead."));

            if (ScriptExecutionCommands.Contains(toolName) &&
                !RhinoElnerio.AI.AIConfig.Load().ScriptExecutionEnabled)
                return JObject.Parse(Error("Script execution is disabled in Settings. Use named modeling tools instead (add_box, extrude_curve, boolean_union, etc.). The user has chosen secure mode with no arbitrary code execution."));

            if (BridgeExecution.IsReadOnly &&
                !RhinoElnerio.AI.ToolDefinitions.ConsultToolNames.Contains(toolName))
                return JObject.Parse(RequestLedger.Failure("READ_ONLY_POLICY", "This session permits inspection only."));

            if (!RhinoElnerio.AI.ToolDefinitions.ConsultToolNames.Contains(toolName))
            {
                if (!DocumentTurn.CanWrite(Doc, BridgeExecution.CurrentTurn))
                    return JObject.Parse(RequestLedger.Failure(
                        "DOCUMENT_BUSY",
                        "An Elnerio panel turn owns this document. Wait for it to finish or stop it; this request was not executed."));
                BridgeExecution.CurrentTurn?.EnsureUndo();
            }

            // Run directly — already inside undo record from HandleScoped
            return toolHandler(toolParams);
        }

        /// <summary>
        /// Category filtering is a substring match on the lowercased category, e.g. "Curve" keeps
        /// "add_nurbs_curve"; a missing or empty category returns every registered handler name.
        /// </summary>
        private static object DiscoverToolsDispatch(JObject p)
        {
            var cat = p["category"]?.ToString()?.ToLowerInvariant() ?? "";
            var tools = new JArray();
            foreach (var kvp in _handlers)
            {
                if (string.IsNullOrEmpty(cat) || kvp.Key.Contains(cat))
                    tools.Add(kvp.Key);
            }
            return new { tools, count = tools.Count };
        }

        /// <summary>
        /// Check whether Grasshopper is actually loaded.
        /// If not, GH commands will crash Rhino due to shared dependencies.
        /// </summary>
        private static bool IsGrasshopperLoaded()
        {
            // Any exception from the core check, including failure to load the Grasshopper
            // assembly, is treated as not loaded.
            try
            {
                return IsGrasshopperLoadedCore();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Keeping the Grasshopper type reference in a separate non-inlined method means the
        /// assembly is only resolved when this method is JIT-compiled, so a load failure surfaces
        /// inside the caller's try.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsGrasshopperLoadedCore()
        {
            // Strict check: only DocumentServer (actual GH Grasshopper.dll loaded).
            return Grasshopper.Instances.DocumentServer != null;
        }

        /// <summary>
        /// The errorCode comes from classifying a synthetic InvalidOperationException, so it falls
        /// back to OPERATION_FAILED unless an earlier substring rule in ClassifyError matches.
        /// </summary>
        private static string Error(string msg)
        {
            return JsonConvert.SerializeObject(new
            {
                success = false,
                message = msg,
                outcome = "failed",
                retryable = false,
                errorCode = ClassifyError(new InvalidOperationException(msg)),
                errorClass = RhinoElnerio.AI.ToolErrorClassifier.Classify(msg),
                recoveryHint = RhinoElnerio.AI.ToolErrorClassifier.RecoveryHint(msg)
            });
        }

        /// <summary>
        /// Accepts [x,y,z] arrays (extra elements ignored) or {x,y,z} objects where missing axes
        /// default to 0; anything else reaches the index fallback, which throws for a short array
        /// such as [1,2].
        /// </summary>
        private static Point3d GetPoint(JToken t)
        {
            if (t is JArray pa && pa.Count >= 3)
                return new Point3d(pa[0].Value<double>(), pa[1].Value<double>(), pa[2].Value<double>());
            if (t is JObject po)
                return new Point3d(
                    po["x"]?.Value<double>() ?? 0,
                    po["y"]?.Value<double>() ?? 0,
                    po["z"]?.Value<double>() ?? 0);
            // Fallback: try index access
            return new Point3d(t[0].Value<double>(), t[1].Value<double>(), t[2].Value<double>());
        }
        /// <summary>
        /// Same shapes and defaults as GetPoint, producing a vector instead of a point.
        /// </summary>
        private static Vector3d GetVector(JToken t)
        {
            if (t is JArray va && va.Count >= 3)
                return new Vector3d(va[0].Value<double>(), va[1].Value<double>(), va[2].Value<double>());
            if (t is JObject vo)
                return new Vector3d(
                    vo["x"]?.Value<double>() ?? 0,
                    vo["y"]?.Value<double>() ?? 0,
                    vo["z"]?.Value<double>() ?? 0);
            return new Vector3d(t[0].Value<double>(), t[1].Value<double>(), t[2].Value<double>());
        }

        /// <summary>
        /// Resolved through BridgeExecution on every access, so handlers always act on whatever
        /// document the bridge currently exposes.
        /// </summary>
        private static Rhino.RhinoDoc Doc =>
            BridgeExecution.Document;

        /// <summary>
        /// Aliases are consulted only when the exact key is absent, in the listed order; for
        /// example a missing "id" with both "guid" and "object" present uses "guid".
        /// </summary>
        private static JToken Require(JObject p, string key)
        {
            var v = p[key];
            if (v == null && key == "id")
                v = p["object_id"] ?? p["guid"] ?? p["object"];
            if (v == null && key == "center")
                v = p["base"] ?? p["base_point"] ?? p["origin"];
            // Only an absent key throws; a key present with a JSON null value is returned as a
            // null token.
            if (v == null) throw new ArgumentException($"Missing required parameter: '{key}'");
            return v;
        }

        /// <summary>
        /// Extract the raw string value from a JToken, handling both plain strings
        /// and wrapped objects like {"id":"guid","name":"..."} that LLMs sometimes produce.
        /// </summary>
        private static string ExtractGuidString(JToken token)
        {
            // If it's an object with an "id" field, extract from there (LLM wrapping pattern)
            if (token.Type == JTokenType.Object)
            {
                // An object without an "id" field falls through to its full JSON text, which then
                // fails every resolution step in ResolveToGuid.
                var idField = token["id"];
                if (idField != null)
                    return idField.ToString();
            }
            // Otherwise just use the string representation
            return token.ToString();
        }

        /// <summary>
        /// Resolve an ID that is either:
        ///  - A valid GUID string
        ///  - A known object name (registered via GuidRegistry)
        ///  - A numeric index into the brep list (e.g. "0", "1", "2")
        /// Throws ArgumentException if none match.
        /// </summary>
        private static Guid ResolveToGuid(string raw, string paramName)
        {
            // 1. Valid GUID
            if (Guid.TryParse(raw, out var guid)) return guid;

            // 2. Registered name (e.g. "Wall", "Column")
            var byName = GuidRegistry.FindByName(raw);
            // A registered name wins over the numeric index rule below, so a name registered as
            // "1" resolves by name.
            if (byName.HasValue) return byName.Value;

            // 3. Numeric index into brep list
            if (int.TryParse(raw, out int idx) && idx >= 0 && idx < 100)
            {
                // Brep order follows the document's object enumeration; only brep objects count,
                // so curves and meshes never match an index.
                var breps = Doc.Objects
                    .Where(o =>
                        o.ObjectType == Rhino.DocObjects.ObjectType.Brep)
                    .ToArray();

                // Try 1-based first ("1" = first object, "2" = second)
                if (idx >= 1 && idx <= breps.Length)
                    return breps[idx - 1].Id;

                // Fall back to 0-based ("0" = first object, "1" = second)
                if (idx >= 0 && idx < breps.Length)
                    return breps[idx].Id;

                // Index out of range — give precise error
                throw new ArgumentException(
                    $"Numeric index '{raw}' for '{paramName}' doesn't match any object. " +
                    $"Scene has {breps.Length} brep(s). Use actual GUIDs from tool results, not indices.");
            }

            // 4. Clear error for invalid strings
            throw new ArgumentException(
                $"Invalid GUID for '{paramName}': '{raw}'. " +
                $"Do not guess IDs — use IDs returned by previous tool calls or call get_scene_info to get current object IDs.");
        }

        /// <summary>
        /// Combines alias lookup, unwrapping of {"id":...} objects and GUID/name/index resolution
        /// for a single ID parameter.
        /// </summary>
        private static Guid GetGuid(JObject p, string key)
            => ResolveToGuid(ExtractGuidString(Require(p, key)), key);

        /// <summary>
        /// A single token is wrapped into a one-element array, so callers accept both "guid" and
        /// ["guid","guid"]; any unresolvable element throws for the whole list.
        /// </summary>
        private static Guid[] GetGuids(JObject p, string key)
        {
            var v = Require(p, key);
            return (v as JArray ?? new JArray(v)).Select(t => ResolveToGuid(ExtractGuidString(t), key)).ToArray();
        }
        /// <summary>
        /// Absent keys yield the default; a present value is converted with Value&lt;T&gt;, which
        /// throws if the token cannot convert to T.
        /// </summary>
        private static T GetOptional<T>(JObject p, string key, T defaultValue)
        {
            var value = p[key];
            return value != null ? value.Value<T>() : defaultValue;
        }

        /// <summary>
        /// The registry name is used only to enrich the error message; it does not change whether
        /// the lookup succeeds.
        /// </summary>
        private static RhinoObject FindObjectOrThrow(Guid id)
        {
            var obj = Doc.Objects.FindId(id);
            if (obj == null)
            {
                // Try to give better context if we knew this object by name before
                var knownName = GuidRegistry.GetName(id);
                var nameHint = knownName != null ? $" (was named '{knownName}' — it may have been deleted by a boolean or delete operation)" : "";
                throw new ArgumentException($"Object not found: '{id}'{nameHint}. Call get_scene_info to get current IDs.");
            }
            return obj;
        }

        /// <summary>
        /// The type check uses the runtime RhinoObject subtype, so asking for a curve object with a
        /// brep ID throws an ArgumentException that ClassifyError maps to TYPE_MISMATCH.
        /// </summary>
        private static T FindObjectOrThrow<T>(Guid id) where T : RhinoObject
        {
            var obj = FindObjectOrThrow(id);
            if (obj is T typed) return typed;
            throw new ArgumentException($"Object '{id}' is {obj.GetType().Name}, expected {typeof(T).Name}.");
        }

        /// <summary>
        /// Reject paths containing double-quote, null, newline, or other
        /// characters that could cause shell/CLI injection.
        /// Throws ArgumentException on violation — otherwise returns the path unchanged.
        /// </summary>
        private static string SanitizePath(string path)
        {
            // Whitespace-only paths are rejected before any character check.
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("File path must not be empty.");
            // The first forbidden character found, in ForbiddenPathChars order, is the one
            // reported.
            foreach (var ch in ForbiddenPathChars)
            {
                if (path.IndexOf(ch) >= 0)
                    throw new ArgumentException(
                        $"File path contains a forbidden character '{ch}'. " +
                        "Paths must not include double quotes, pipe, or angle-bracket characters.");
            }

            // Block directory-traversal sequences like ../, ..\ (works on all platforms).
            if (path.Contains(".."))
                throw new ArgumentException(
                    "File path must not contain '..' directory-traversal sequences.");

            // The "..” check is a plain substring test, so a name such as "model..3dm" is rejected
            // as well as real traversal.
            try
            {
                // Rejects invalid path forms.
                _ = System.IO.Path.GetFullPath(path);
            }
            catch (Exception ex)
            {
                // Any exception from GetFullPath is rewrapped as ArgumentException, so
                // ClassifyError reports it as INVALID_PARAMS; the original path, not the full
                // path, is returned.
                throw new ArgumentException("File path is invalid: " + ex.Message);
            }

            return path;
        }
        /// <summary>
        /// The trimmed value is returned, e.g. " wall-01 " becomes "wall-01"; the 64-character
        /// limit applies after trimming.
        /// </summary>
        private static string ValidateResourceId(string id, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException($"{fieldName} must not be empty.");

            var trimmed = id.Trim();
            if (trimmed.Length > 64)
                throw new ArgumentException($"{fieldName} is too long (max 64 characters).");

            // Identifiers become directory segments, so rejecting separators and dots prevents traversal.
            foreach (var ch in trimmed)
            {
                // char.IsLetterOrDigit also accepts non-ASCII letters and digits; dots, slashes
                // and spaces are all rejected.
                if (!(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-'))
                    throw new ArgumentException(
                        $"{fieldName} contains invalid character '{ch}'. " +
                        "Allowed: letters, digits, underscore, hyphen.");
            }

            return trimmed;
        }

        /// <summary>
        /// Creates the root directory as a side effect even when the combined path is then
        /// rejected.
        /// </summary>
        private static string BuildSafeFilePath(string rootDir, string fileName)
        {
            // Resolve root once and ensure containment.
            var rootFull = System.IO.Path.GetFullPath(rootDir);
            System.IO.Directory.CreateDirectory(rootFull);

            // If fileName is an absolute path, Combine returns it unchanged, and the containment
            // check below rejects it.
            var combined = System.IO.Path.GetFullPath(System.IO.Path.Combine(rootFull, fileName));
            // The trailing separator stops a sibling folder sharing the prefix from passing, e.g.
            // a root ending in "data" must not accept a path inside "data2".
            var rootWithSep = rootFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? rootFull
                : rootFull + System.IO.Path.DirectorySeparatorChar;

            if (!combined.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Resolved file path escapes the expected root directory.");

            return combined;
        }
        /// <summary>
        /// Content is written to a temp file first and only then moved over the target, so readers
        /// see either the old file or the complete new one.
        /// </summary>
        private static void AtomicWriteFile(string path, string content)
        {
            // Path.GetDirectoryName returns null for a root path.
            var dir = System.IO.Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(dir))
                throw new ArgumentException("Target path must include a directory.", nameof(path));

            System.IO.Directory.CreateDirectory(dir);

            // The temp file sits beside the target so Replace or Move stays in one directory; the
            // GUID suffix keeps concurrent writers from sharing a temp name.
            var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            System.IO.File.WriteAllText(tempPath, content);

            // Replace an existing target without a backup; otherwise move the temp file into place.
            if (System.IO.File.Exists(path))
                System.IO.File.Replace(tempPath, path, null);
            else
                System.IO.File.Move(tempPath, path);
        }

        // ═══════════════════════════════════════════════
        //  2D CURVE OPERATIONS
        // ═══════════════════════════════════════════════

        private static object AddNurbsCurve(JObject p)
        {
            // Every element of "points" is parsed with GetPoint, so arrays and {x,y,z} objects may
            // be mixed; a non-array points value is iterated as a token and may fail.
            var points = Require(p, "points").Select(t => GetPoint(t)).ToArray();
            int degree = p["degree"]?.Value<int>() ?? 3;
            // Builds a non-periodic curve of the requested degree (default 3) through the given
            // control points; a null result is turned into an InvalidOperationException.
            var crv = NurbsCurve.Create(false, degree, points);
            if (crv == null) throw new InvalidOperationException("Failed to create NURBS curve from the given points.");
            var id = Doc.Objects.AddCurve(crv);
            // Redraw after adding so the new curve shows in the viewports without the user
            // refreshing.
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }

        /// <summary>
        /// Unlike AddNurbsCurve the curve passes through the given points and the degree is fixed
        /// at 3; any "degree" parameter is ignored.
        /// </summary>
        private static object AddInterpCurve(JObject p)
        {
            var points = Require(p, "points").Select(t => GetPoint(t)).ToArray();
            var crv = Curve.CreateInterpolatedCurve(points, 3);
            if (crv == null) throw new InvalidOperationException("Failed to create interpolated curve from the given points.");
            var id = Doc.Objects.AddCurve(crv);
            Doc.Views.Redraw();
            return new { id = id.ToString() };
        }
    }
}
