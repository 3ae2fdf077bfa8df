using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using Rhino;
using RhinoElnerio.AI;

namespace RhinoElnerio.UI;

public partial class ChatPanel : Panel
{
    private void SolveLastGHDefinition()
    {
        try
        {
            var nicknameToId = new Dictionary<string, int>();
            var gdlComponents = new JArray();
            int nextId = 1;
            foreach (var comp in _lastGHDefinition!.Components)
            {
                int id = nextId++;
                // Components are keyed by comp.Id, so a duplicate Id sends later connections to
                // the last component with that Id. Numeric ids run 1, 2, 3… in list order.
                nicknameToId[comp.Id] = id;
                var gdlComp = new JObject { ["id"] = id, ["name"] = comp.Type, ["nickname"] = comp.Id };
                if (comp.SpecialValues is not null && comp.SpecialValues.Count > 0)
                {
                    // This only changes the displayed nickname. Connections still resolve through
                    // comp.Id in nicknameToId.
                    if (comp.SpecialValues.TryGetValue("nickname", out var nn) && nn is not null)
                        gdlComp["nickname"] = nn.ToString();
                    comp.SpecialValues.TryGetValue("min", out var sMin);
                    comp.SpecialValues.TryGetValue("max", out var sMax);
                    comp.SpecialValues.TryGetValue("value", out var sVal);
                    if (sMin is not null && sMax is not null && sVal is not null)
                    {
                        comp.SpecialValues.TryGetValue("decimal_places", out var sDec);
                        // A slider range reads min..value..max with optional decimals, e.g. min 0,
                        // value 5, max 10, decimal_places 2 gives "0..5..10:2".
                        var rangeStr = $"{sMin}..{sVal}..{sMax}";
                        if (sDec is not null) rangeStr += $":{sDec}";
                        gdlComp["value"] = rangeStr;
                    }
                    else if (sVal is not null)
                        gdlComp["value"] = sVal.ToString();
                    else
                    {
                        if (comp.SpecialValues.TryGetValue("slider_value", out var sv) && sv is not null)
                            gdlComp["value"] = sv.ToString();
                        // If both slider_value and text are present, text wins because it is
                        // written second.
                        if (comp.SpecialValues.TryGetValue("text", out var sText) && sText is not null)
                            gdlComp["value"] = sText.ToString();
                    }
                    if (comp.SpecialValues.TryGetValue("code", out var scCode) && scCode is not null)
                        gdlComp["code"] = scCode.ToString();
                    if (comp.SpecialValues.TryGetValue("script_inputs", out var scIn) && scIn is not null)
                        gdlComp["script_inputs"] = JToken.FromObject(scIn);
                    if (comp.SpecialValues.TryGetValue("script_outputs", out var scOut) && scOut is not null)
                        gdlComp["script_outputs"] = JToken.FromObject(scOut);
                }
                // These top-level fields are written after SpecialValues, so they override any
                // code or script_inputs/outputs set there.
                if (!string.IsNullOrWhiteSpace(comp.Code))
                    gdlComp["code"] = comp.Code;
                if (comp.ScriptInputs is not null && comp.ScriptInputs.Count > 0)
                    gdlComp["script_inputs"] = JToken.FromObject(comp.ScriptInputs);
                if (comp.ScriptOutputs is not null && comp.ScriptOutputs.Count > 0)
                    gdlComp["script_outputs"] = JToken.FromObject(comp.ScriptOutputs);
                gdlComponents.Add(gdlComp);
            }

            var gdlConnections = new JArray();
            if (_lastGHDefinition.Connections is not null)
            {
                foreach (var conn in _lastGHDefinition.Connections)
                {
                    // A connection whose endpoint Id matches no component is dropped without any
                    // warning.
                    if (nicknameToId.TryGetValue(conn.From, out int fromId) &&
                        nicknameToId.TryGetValue(conn.To, out int toId))
                    {
                        var gdlConn = new JObject
                        {
                            ["from"] = new JObject { ["id"] = fromId, ["param"] = conn.FromOutput ?? "" },
                            ["to"] = new JObject { ["id"] = toId, ["param"] = conn.ToInput ?? "" }
                        };
                        gdlConnections.Add(gdlConn);
                    }
                }
            }

            var createParams = new JObject
            {
                ["additions"] = gdlComponents,
                ["connections"] = gdlConnections,
                ["advice"] = _lastGHPrompt ?? "AI-generated definition"
            };
            var createCmd = new JObject
            {
                ["command"] = "create_grasshopper_definition_from_json",
                ["params"] = createParams
            };

            var result = JObject.Parse(CommandHandler.Handle(createCmd.ToString(), "direct", false));
            if (result["success"]?.Value<bool>() == true)
            {
                var rObj = result["result"] as JObject;
                int created = rObj?["components_created"]?.Value<int>() ?? 0;
                int made = rObj?["connections_made"]?.Value<int>() ?? 0;

                var warnings = rObj?["warnings"] as JArray;
                var solverErrors = rObj?["solver_errors"] as JArray;

                if (solverErrors is not null && solverErrors.Count > 0)
                {
                    // Blank errors are removed. The message shows at most three, but the count
                    // covers all of them.
                    var errorList = solverErrors.Select(e => e?.ToString()).Where(e => !string.IsNullOrWhiteSpace(e)).Select(e => e!).ToList();
                    string errorSummary = string.Join("; ", errorList.Take(3));
                    string? solveError = $"Definition created ({created} components, {made} connections) but {errorList.Count} component{(errorList.Count == 1 ? " is" : "s are")} failing (red): {errorSummary}";
                    ExecuteJs($"showGHSolveError({JsonEncode(solveError)})");
                    // The definition counts as solved even with failing components, because it was
                    // created.
                    _lastGHDefinitionSolved = true;
                    SubmitGhSolveTrace("partial", errorSummary);
                    // Repair runs at most once while _ghRepairAttempted stays set. It runs off the
                    // UI thread and receives only the first five errors.
                    if (!_ghRepairAttempted)
                    {
                        _ghRepairAttempted = true;
                        // ToList materialises the errors before the background task captures them.
                        var errorsForRepair = errorList.Take(5).ToList();
                        _ = Task.Run(() => AttemptGHRepairAsync(errorsForRepair));
                    }
                }
                else
                {
                    string? solveMsg = $"Definition created: {created} components, {made} connections.";
                    if (warnings is not null && warnings.Count > 0)
                        solveMsg += $"\nWarnings: {string.Join("; ", warnings)}";
                    ExecuteJs($"showGHSolveSuccess({JsonEncode(solveMsg)})");
                    _lastGHDefinitionSolved = true;
                    SubmitGhSolveTrace("success", null);
                }
            }
            else
            {
                // A failed create leaves _lastGHDefinitionSolved unchanged.
                string? errDetail = result["error"]?.ToString() ?? "Unknown error";
                ExecuteJs($"showGHSolveError({JsonEncode(errDetail)})");
                SubmitGhSolveTrace("failure", errDetail);
            }
        }
        catch (Exception ex)
        {
            // This also covers a null _lastGHDefinition, which throws on the loop above.
            ExecuteJs($"showGHSolveError({JsonEncode(ex.Message)})");
            SubmitGhSolveTrace("failure", ex.Message);
        }
    }

    private void OnEvidenceRefreshTimerTick(object? state)
    {
        // One-shot timer: the field is cleared before Dispose, so a later scheduler sees no
        // pending timer.
        Timer? t = _evidenceRefreshTimer;
        _evidenceRefreshTimer = null;
        t?.Dispose();
        RunOnUi(() =>
        {
            // Disposal or a mode change can happen between the tick and the UI dispatch, so state
            // is checked again here.
            if (!_isDisposed &&
                CurrentShellMode() == ShellModeDesktop)
                RefreshShellUi();
        });
    }

    private void RefreshShellUiIfDesktop()
    {
        if (!_isDisposed &&
            CurrentShellMode() == ShellModeDesktop)
            RefreshShellUi();
    }

    private void OnStartupWatchdogFired(object? state)
    {
        DebugLog($"Watchdog timer fired -- _uiReady={_uiReady}, _usingCompatibilityUi={_usingCompatibilityUi}");
        if (_isDisposed || _uiReady || _usingCompatibilityUi)
        {
            DebugLog("Watchdog: skipped (already ready or disposed)");
            return;
        }
        RunOnUi(() =>
        {
            // Repeated on the UI thread because readiness or disposal may change before this
            // callback runs.
            if (_isDisposed || _uiReady || _usingCompatibilityUi)
                return;
            DebugLog("Watchdog: switching to native UI fallback");
            RhinoApp.WriteLine("[Rhino Elnerio] Chat UI did not signal ready in time. Loading compatibility UI.");
            _usingCompatibilityUi = true;
            // Removing the guard file is best effort. A failure must not stop the fallback.
            try { File.Delete(_guardPath); } catch { }
            // Below Rhino 8 the web view is abandoned. Queued JS calls were meant for it, so they
            // are discarded.
            if (RhinoApp.Version.Major < 8)
            {
                _webView = null;
                _pendingJsCalls.Clear();
                InitializeNativeUi();
                return;
            }
            try
            {
                // This branch only runs on Rhino 8 or later, so the argument is always true.
                string fb = ChatHtmlFallback.GetHtml(RhinoApp.Version.Major >= 8);
                File.WriteAllText(ChatHtmlTempFile, fb, Encoding.UTF8);
                if (_webView is not null)
                    _webView.Url = new Uri(ChatHtmlTempFile);
                // The reloaded page starts unready, so _uiReady is reset.
                _uiReady = false;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[Rhino Elnerio] Compatibility UI load failed: {ex.Message}");
            }
        });
    }

    private sealed class AppSetupStatus
    {
        public string Id;
        public string Name;
        public string Sub;
        public string Status;
        public string StatusText;
        public string ActionLabel;
        public string Action;
        public string Note;
    }

    /// <summary>
    /// Fields are in Left, Top, Right, Bottom order, matching the Win32 RECT layout.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// The parameter list matches the Win32 WinEvent hook callback.
    /// </summary>
    private delegate void WinEventDelegate(nint hWinEventHook, uint eventType, nint hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);
}
