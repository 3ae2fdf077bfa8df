/*
 * Keeps the chat panel's transcript, saved history and request state in step with two front ends:
 * a native Eto transcript (when _useNativeUi is set) and a web view driven by JavaScript calls
 * through ExecuteJs, with nearly every display helper branching on that flag. Saves copy
 * _displayMessages under _displayMessagesLock and hand the copy to the write-behind queue, with
 * _activeChatId and _chatGeneration deciding which stored chat a save lands in. Loading or
 * deleting a chat bumps _chatGeneration so that saves already queued cannot reattach to the wrong
 * chat. Request cancellation, MCP relay prompts and MCP rating shortcuts share flags and a static
 * TaskCompletionSource. Model selection and the settings dialog write to the shared _config, save
 * it and then resync the UI.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using RhinoElnerio.AI;
using Rhino;

namespace RhinoElnerio.UI
{
    public partial class ChatPanel : Panel
    {
        // ─── Persistence helpers — write-behind ──────────────

        // Write-behind worker only: the id the first save of a still-unnamed chat got, and its generation.
        private string _newChatId;
        /// <summary>
        /// Read and written only inside queued write-behind work. The -1 start marks that no
        /// unnamed chat has been saved yet, so only a generation recorded by a real save can match
        /// it and reuse _newChatId.
        /// </summary>
        private int _newChatGen = -1;

        /// <summary>
        /// Save the current chat to disk via the write-behind queue (non-blocking).
        /// Updates _activeChatId if this is a brand-new chat.
        /// </summary>
        private void SaveCurrentChat()
        {
            // Stays null when there are no messages, so an empty chat is never written.
            List<ChatMessage> snapshot = null;
            lock (_displayMessagesLock)
            {
                // Drops the oldest entries so the list never exceeds MaxDisplayMessages. For
                // example, with a cap of 100 and 105 messages held, RemoveRange(0, 5) removes the
                // first five.
                if (_displayMessages.Count > MaxDisplayMessages)
                    _displayMessages.RemoveRange(0, _displayMessages.Count - MaxDisplayMessages);
                if (_displayMessages.Count > 0)
                    snapshot = _displayMessages.ConvertAll(m => new ChatMessage
                        { Role = m.Role, Text = m.Text, Name = m.Name, Status = m.Status, Script = m.Script });
            }

            if (snapshot != null)
            {
                // Id and generation are captured on the calling thread, so the queued save targets
                // the chat that was active when it was enqueued, even if the user switches chats
                // before it runs.
                var capturedId = _activeChatId;
                var capturedGen = _chatGeneration;
                if (_writeBehindQueue != null)
                {
                    _writeBehindQueue.Enqueue(() =>
                    {
                        // A new chat has no id until the UI thread assigns _activeChatId. Two
                        // quick saves in the same generation therefore reuse the id from the first
                        // save and write to one stored chat, not two. A changed generation yields
                        // null and a new chat.
                        var saveId = capturedId ?? (_newChatGen == capturedGen ? _newChatId : null);
                        string id = ChatHistoryStore.Save(snapshot, saveId);
                        // Only the first save of an unnamed chat records its new id. Saves that
                        // already had an id leave these fields alone.
                        if (!string.IsNullOrEmpty(id) && saveId == null)
                        {
                            _newChatGen = capturedGen;
                            _newChatId = id;
                            // _activeChatId is set on the UI thread, and only if no load or delete
                            // has bumped the generation since the save was queued, so a chat
                            // opened in the meantime keeps its id.
                            RunOnUi(() =>
                            {
                                if (_chatGeneration == capturedGen)
                                    _activeChatId = id;
                            });
                        }

                        // The native dropdown is rebuilt with the saved id, which may be null or
                        // empty if the store returned no id.
                        if (_useNativeUi)
                            RunOnUi(() => RefreshNativeHistoryList(id));
                    });
                }
                else
                {
                    // With no queue, the save runs synchronously on the caller's thread and adopts
                    // whatever id the store returns.
                    string id = ChatHistoryStore.Save(snapshot, capturedId);
                    if (!string.IsNullOrEmpty(id))
                        _activeChatId = id;
                    if (_useNativeUi)
                        RunOnUi(() => RefreshNativeHistoryList(id));
                }
            }
        }

        // ─── Chat history ────────────────────────────────────

        /// <summary>
        /// Show the history panel with all saved chats.
        /// </summary>
        private void ShowHistory()
        {
            // The native UI shows history in its dropdown, so this only refreshes that list and
            // points the user to it.
            if (_useNativeUi)
            {
                RefreshNativeHistoryList(null);
                ShowSystemMessageUi("Use the saved chats dropdown to load history.");
                return;
            }

            var chats = ChatHistoryStore.ListChats();
            // The chat list is serialized to JSON and passed as the argument of the page's
            // showHistoryPanel function.
            ExecuteJs("showHistoryPanel(" + JsonHelper.ToJson(chats) + ")");
        }

        /// <summary>
        /// Show the lessons panel with all saved learned feedback lessons.
        /// </summary>
        private void ShowLearnPanel()
        {
            // Builds a plain JSON array for the page. A null Tags value becomes an empty array, so
            // the script always receives an array.
            var lessons = RhinoElnerio.AI.LessonStore.GetAll();
            var arr = new Newtonsoft.Json.Linq.JArray();
            foreach (var l in lessons)
            {
                arr.Add(new Newtonsoft.Json.Linq.JObject
                {
                    ["Id"] = l.Id,
                    ["Category"] = l.Category,
                    ["Content"] = l.Content,
                    ["Tags"] = new Newtonsoft.Json.Linq.JArray(l.Tags ?? Array.Empty<string>()),
                    ["UsedCount"] = l.UsedCount
                });
            }
            ExecuteJs("showLearnPanel(" + JsonHelper.ToJson(arr) + ")");
        }

        /// <summary>
        /// Blank ids are ignored. A successful delete re-renders the whole lessons panel, while a
        /// missing lesson only produces a system message.
        /// </summary>
        private void DeleteLesson(string lessonId)
        {
            if (string.IsNullOrWhiteSpace(lessonId)) return;
            if (RhinoElnerio.AI.LessonStore.Delete(lessonId))
            {
                ShowLearnPanel();
            }
            else
            {
                ShowSystemMessageUi("Lesson not found.");
            }
        }

        /// <summary>
        /// Load a saved chat and replay it in the web UI.
        /// </summary>
        private void LoadChat(string chatId)
        {
            // An unknown id shows an error and leaves the current chat, generation and messages
            // untouched.
            var session = ChatHistoryStore.LoadChat(chatId);
            if (session == null)
            {
                ShowError($"Chat not found: {chatId}");
                return;
            }

            // Bumping the generation stops saves still queued for the previous unnamed chat from
            // reusing _newChatId or overwriting this _activeChatId.
            _activeChatId = chatId;
            _chatGeneration++;
            // The orchestrator's history is cleared and is not refilled here. Only
            // _displayMessages receives the loaded messages, so the replay is display-only.
            _orchestrator?.ClearHistory();

            lock (_displayMessagesLock)
            {
                _displayMessages.Clear();
            }

            if (_useNativeUi)
            {
                // Native replay: the transcript text is wiped and each stored message is
                // re-rendered as text lines.
                _nativeTranscript.Text = "";
                HideNativeSuggestions();
                var nativeMessages = session["messages"] as JArray;
                if (nativeMessages != null)
                {
                    foreach (var msg in nativeMessages)
                    {
                        var role = msg["role"]?.ToString();
                        var text = msg["text"]?.ToString() ?? "";
                        var name = msg["name"]?.ToString() ?? "";
                        var status = msg["status"]?.ToString() ?? "";

                        // Each message is added under the lock, one at a time, so a concurrent
                        // save copy sees either all of a message or none of it.
                        lock (_displayMessagesLock)
                        {
                            _displayMessages.Add(new ChatMessage
                            {
                                Role = role,
                                Text = text,
                                Name = name,
                                Status = status
                            });
                        }

                        // Messages with an unknown or missing role are still kept in
                        // _displayMessages but are not shown.
                        switch (role)
                        {
                            case "user":
                                ShowUserMessageUi(text);
                                break;
                            case "assistant":
                                AppendNativeLine("Elnerio: " + text);
                                break;
                            case "tool":
                                ShowToolIndicator(name, text, status);
                                break;
                            case "error":
                                // Stored error entries go through ShowError, so they appear with
                                // the same "Error: " prefix as live errors.
                                ShowError(text);
                                break;
                        }
                    }
                }

                var nativeTitle = session["title"]?.ToString() ?? "Untitled";
                ShowSystemMessageUi($"Loaded: {nativeTitle}");
                RefreshNativeHistoryList(chatId);
                return;
            }

            // Web replay: the history overlay is closed and only the chat area is cleared before
            // messages are re-added.
            ExecuteJs("hideHistoryPanel()");
            ExecuteJs("clearChatOnly()");

            // Replay text messages only — NOT scripts.
            var messages = session["messages"] as JArray;
            if (messages != null)
            {
                foreach (var msg in messages)
                {
                    var role = msg["role"]?.ToString();
                    var text = msg["text"]?.ToString() ?? "";
                    var name = msg["name"]?.ToString() ?? "";
                    var status = msg["status"]?.ToString() ?? "";

                    lock (_displayMessagesLock)
                    {
                        _displayMessages.Add(new ChatMessage
                        {
                            Role = role,
                            Text = text,
                            Name = name,
                            Status = status
                        });
                    }

                    // Roles map to the same page functions used for live output. Saved scripts are
                    // not restored into the display list.
                    switch (role)
                    {
                        case "user":
                            ExecuteJs($"addUserMessage({JsonEncode(text)})");
                            break;
                        case "assistant":
                            // An assistant message runs the streaming sequence start, append and
                            // finalize in one pass, so it renders like a completed live reply.
                            ExecuteJs($"startAssistantMessage()");
                            ExecuteJs($"appendAssistantText({JsonEncode(text)})");
                            ExecuteJs($"finalizeAssistantMessage()");
                            break;
                        case "tool":
                            ExecuteJs($"showToolIndicator({JsonEncode(name)}, {JsonEncode(text)}, {JsonEncode(status)})");
                            break;
                        case "error":
                            ExecuteJs($"showError({JsonEncode(text)})");
                            break;
                    }
                }
            }

            // A session without a title is announced as "Untitled".
            var title = session["title"]?.ToString() ?? "Untitled";
            ExecuteJs($"showSystemMessage({JsonEncode($"Loaded: {title}")})");
        }

        /// <summary>
        /// Delete a saved chat by ID.
        /// </summary>
        private void DeleteChat(string chatId)
        {
            // The id comparison ignores case. Clearing the active id makes the next save create a
            // new chat, and the generation bump keeps an in-flight first save from reattaching to
            // it.
            ChatHistoryStore.DeleteChat(chatId);
            if (string.Equals(_activeChatId, chatId, StringComparison.OrdinalIgnoreCase))
            {
                _activeChatId = null;
                _chatGeneration++;
            }

            if (_useNativeUi)
            {
                RefreshNativeHistoryList(null);
                ShowSystemMessageUi("Deleted saved chat.");
                return;
            }

            // On the web UI, the history panel is reopened with the updated list.
            ShowHistory(); // refresh
        }

        /// <summary>
        /// The native transcript has no streaming display, so streamed chunks are dropped there.
        /// </summary>
        private void AppendAssistantText(string text)
        {
            if (_useNativeUi)
                return;

            ExecuteJs($"appendAssistantText({JsonEncode(text)})");
        }

        /// <summary>
        /// Native mode has nothing to close, because streamed text was never appended there.
        /// </summary>
        private void FinalizeAssistantMessage()
        {
            if (_useNativeUi)
                return;

            ExecuteJs("finalizeAssistantMessage()");
        }

        private void ShowToolIndicator(string name, string description, string status, string hint = null)
        {
            if (_useNativeUi)
            {
                // An empty status is shown as "info". The hint line is printed only when the
                // status is exactly "error".
                var statusText = string.IsNullOrEmpty(status) ? "info" : status;
                AppendNativeLine($"[{statusText}] {name}: {description}");
                if (!string.IsNullOrEmpty(hint) && statusText == "error")
                    AppendNativeLine($"  hint: {hint}");
                return;
            }

            // The page always receives four arguments, with a null hint sent as an empty string.
            ExecuteJs($"showToolIndicator({JsonEncode(name)}, {JsonEncode(description)}, {JsonEncode(status)}, {JsonEncode(hint ?? "")})");
        }

        private void ShowError(string error)
        {
            if (_useNativeUi)
            {
                AppendNativeLine("Error: " + error);
                return;
            }

            ExecuteJs($"showError({JsonEncode(error)})");
        }

        /// <summary>
        /// The native UI cannot show images, so it only notes that a capture happened.
        /// </summary>
        private void ShowImage(string base64)
        {
            if (_useNativeUi)
            {
                AppendNativeLine("[Image captured]");
                return;
            }

            ExecuteJs($"showImage({JsonEncode(base64)}, 'Viewport capture')");
        }

        /// <summary>
        /// Create or refresh the per-request cancellation token. Call exactly once at the start of
        /// a user-initiated request; callers downstream must reuse the returned token.
        /// </summary>
        private CancellationToken BeginRequestCancellationToken()
        {
            // Clears the flags set by CancelActiveRequest, which lets CanStartNewRequest accept
            // requests again and lets response callbacks through.
            _awaitingCancellation = false;
            _suppressResponseCallbacks = false;
            lock (_ctsLock)
            {
                // The old source is disposed and replaced under _ctsLock, the same lock
                // CancelActiveRequest takes, so a cancel never runs against a source being
                // swapped.
                _cts?.Dispose();
                _cts = new CancellationTokenSource();

                // Optional hard ceiling — safety net if CancelActiveRequest fails.
                var hardTimeoutSec = _config?.TurnHardTimeoutSeconds ?? 300;
                if (hardTimeoutSec > 0)
                {
                    _cts.CancelAfter(TimeSpan.FromSeconds(hardTimeoutSec));
                }

                return _cts.Token;
            }
        }

        /// <summary>
        /// Always cancels the token and suppresses callbacks. The UI reset and message below happen
        /// only when a request was actually being processed.
        /// </summary>
        private void CancelActiveRequest(string message = null)
        {
            // _isProcessing is read before anything changes, because it is cleared further down.
            var wasProcessing = _isProcessing;
            _suppressResponseCallbacks = true;
            try
            {
                lock (_ctsLock)
                {
                    // Any exception from Cancel, such as from a registered callback, is swallowed
                    // so the UI reset still runs.
                    _cts?.Cancel();
                }
            }
            catch
            {
            }

            if (!wasProcessing)
                return;

            // This flag stays set until BeginRequestCancellationToken clears it. While it is set,
            // CanStartNewRequest refuses new input.
            _awaitingCancellation = true;
            _isProcessing = false;
            // Partial streamed text is discarded, and input is re-enabled right away instead of
            // waiting for the cancelled work to finish.
            _currentResponse.Clear();
            HideThinkingUi();
            SetInputEnabled(true);

            if (!string.IsNullOrWhiteSpace(message))
                ShowSystemMessageUi(message);
        }

        /// <summary>
        /// Returns false and tells the user while a cancelled request is still winding down.
        /// </summary>
        private bool CanStartNewRequest()
        {
            if (!_awaitingCancellation)
                return true;

            ShowSystemMessageUi("Stopping previous request...");
            return false;
        }

        private void ShowUserMessageUi(string message)
        {
            if (_useNativeUi)
            {
                AppendNativeLine($"You: {message}");
                return;
            }

            ExecuteJs($"addUserMessage({JsonEncode(message)})");
        }

        private void ShowSystemMessageUi(string message)
        {
            if (_useNativeUi)
            {
                AppendNativeLine($"[System] {message}");
                return;
            }

            ExecuteJs($"showSystemMessage({JsonEncode(message)})");
        }

        private void ShowAssistantMessageUi(string message)
        {
            if (_useNativeUi)
            {
                AppendNativeLine($"Elnerio: {message}");
                return;
            }

            ExecuteJs("startAssistantMessage()");
            ExecuteJs($"appendAssistantText({JsonEncode(message)})");
            ExecuteJs("finalizeAssistantMessage()");
        }

        /// <summary>
        /// Short answers for pleasantries when the lightweight chat policy allows it.
        /// Avoids burning API tokens for simple acknowledgements.
        /// </summary>
        private string TryGetQuickReply(string message)
        {
            // The policy reads the message count, so the check is done under the same lock that
            // guards saves and replays.
            lock (_displayMessagesLock)
            {
                if (!LightweightChatPolicy.CanUse(
                        message,
                        _displayMessages.Count > 0,
                        _pendingViewportImage != null,
                        _currentMode))
                {
                    // Null means no canned reply applies.
                    return null;
                }
            }

            // Trims whitespace, strips any run of trailing ?, ! or . characters, then lowercases.
            // For example, "  Thanks!! " becomes "thanks" and gets "You're welcome!". Punctuation
            // inside the text, as in "hi, there", prevents a match.
            var normalized = message.Trim()
                .TrimEnd('?', '!', '.')
                .ToLowerInvariant();

            switch (normalized)
            {
                case "hi":
                case "yo":
                case "hello":
                case "hey":
                case "sup":
                case "hi there":
                case "hello there":
                case "good morning":
                case "good evening":
                case "good afternoon":
                {
                    return "Hey! Ready to model. What would you like to build?";
                }
                case "ty":
                case "thx":
                case "cool thanks":
                case "thanks a lot":
                case "great thanks":
                case "awesome thanks":
                case "perfect thanks":
                case "thanks":
                case "thank you":
                case "thank you so much":
                    return "You're welcome!";

                case "who are you":
                case "what's elnerio":
                case "what are you":
                case "what is this":
                case "what is elnerio":
                    return "I'm Elnerio, an AI 3D modeling assistant for Rhino. Tell me what to build!";

                case "what do you do":
                case "what can you do":
                case "help":
                case "what are your capabilities":
                    return "I can create 3D geometry in Rhino — boxes, cylinders, surfaces, booleans, fillets, lofts, revolves, Grasshopper definitions, and more. Describe what you want to build.";
                
                case "ok":
                case "great":
                case "sounds good":
                case "got it":
                case "okay":
                case "cool":
                case "nice":
                case "good":
                case "awesome":
                case "perfect":
                case "alright":
                case "looks good":
                    return "Ready for the next task.";
                
                case "later":
                case "bye":
                case "cya":
                case "goodbye":
                case "see you":
                    return "Bye! Happy modeling.";
                
                // Anything not listed exactly gets no quick reply.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Called when an external client requests a rating. Caches the conversationId so the user's
        /// next "rate good|ok|bad" message in this panel submits to that telemetry row instead of
        /// running through the LLM. Also writes a visible system message so the user knows what
        /// happened.
        /// </summary>
        public void ShowMcpFeedbackRequest(string conversationId, string summary)
        {
            try
            {
                // The work is marshalled to the UI thread. The outer catch covers AsyncInvoke
                // itself throwing when no application instance is usable.
                Eto.Forms.Application.Instance.AsyncInvoke(() =>
                {
                    if (_isDisposed)
                        return;

                    try
                    {
                        var prompt = string.IsNullOrWhiteSpace(summary)
                            ? "[MCP] Rate the last external session:"
                            : $"[MCP] {summary}  —  Rate this run:";

                        // This cached id is what TryHandleMcpFeedbackShortcut later consumes. A
                        // newer request simply replaces an older one that was never answered.
                        _pendingMcpFeedbackConversationId = conversationId;

                        if (_useNativeUi)
                        {
                            AppendNativeLine(prompt);
                            if (_nativeRatingLabel != null)
                                _nativeRatingLabel.Text = "Rate this MCP session:";
                            ShowNativeResponseRating();
                        }
                        else
                        {
                            ShowSystemMessageUi(prompt);
                            // The page is told whether telemetry is on, since ratings are only
                            // submitted when it is.
                            var telemetryOn = _config != null && _config.TelemetryOptIn;
                            ExecuteJs($"showResponseRating({(telemetryOn ? "true" : "false")})");
                        }
                    }
                    catch (Exception)
                    {
                        // Swallow per-cycle UI errors — we don't want one bad prompt to stop future
                        // ones from firing.
                    }
                });
            }
            catch
            {
                // Panel already destroyed.
            }
        }

        /// <summary>
        /// Block-until-user-replies prompt path for the MCP relay tool. Returns the next line the
        /// user submits as a plain chat message while relay mode is active; the task is cancelled
        /// if the wait times out or is cancelled. While active, TryHandleMcpRelaySend intercepts the input
        /// (bypassing the local orchestrator) and completes the awaiting TCS.
        /// </summary>
        public static Task<string> WaitForUserPromptAsync(int timeoutSeconds, CancellationToken ct)
        {
            // Continuations run asynchronously, so when TryHandleMcpRelaySend completes this task
            // on the UI thread, the awaiting MCP code does not run inline there.
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (s_mcpRelayLock)
            {
                // Only one prompt can be pending. A newer wait cancels the older waiter's task.
                // Relay mode stays on after each reply until ExitMcpRelay turns it off.
                s_mcpRelayPromptTcs?.TrySetCanceled();
                s_mcpRelayPromptTcs = tcs;
                s_mcpRelayActive = true;
            }

            try
            {
                // The notice goes to the currently active panel, if there is one. Failures here do
                // not stop the wait from being set up.
                var panel = s_active;
                if (panel != null)
                {
                    Eto.Forms.Application.Instance.AsyncInvoke(() =>
                    {
                        if (panel._isDisposed)
                            return;
                        try
                        {
                            panel.ShowSystemMessageUi("[MCP relay] Waiting for your message — it will be sent to the external client.");
                        }
                        catch { }
                    });
                }
            }
            catch { }

            // A positive timeout links it with the caller's token, so either one cancels the task.
            // For example, 30 cancels it after 30 seconds without a reply. Otherwise only a
            // cancellable caller token can end the wait.
            if (timeoutSeconds > 0)
            {
                var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                linked.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                linked.Token.Register(() => tcs.TrySetCanceled());
            }
            else if (ct.CanBeCanceled)
            {
                // If ct is already cancelled, Register runs the callback at once and the returned
                // task is cancelled immediately.
                ct.Register(() => tcs.TrySetCanceled());
            }

            return tcs.Task;
        }

        /// <summary>
        /// Display an assistant bubble in the chat transcript without touching the orchestrator's
        /// conversation history. Used by the MCP relay tool to show the external client's reply
        /// while relay mode is active.
        /// </summary>
        public static void DisplayRelayAssistantMessage(string text)
        {
            // Does nothing when there is no active panel or the text is empty. The text is never
            // added to _displayMessages or the orchestrator.
            var panel = s_active;
            if (panel == null || string.IsNullOrEmpty(text))
                return;
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                if (panel._isDisposed)
                    return;
                try
                {
                    // In native mode the line is labelled with "(MCP)" so relayed replies stand
                    // apart from local ones.
                    if (panel._useNativeUi)
                        panel.AppendNativeLine("Elnerio (MCP): " + text);
                    else
                    {
                        panel.ExecuteJs("startAssistantMessage()");
                        panel.ExecuteJs($"appendAssistantText({JsonEncode(text)})");
                        panel.ExecuteJs("finalizeAssistantMessage()");
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Manual exit for relay mode (e.g. invoked by /exit-relay from the user).
        /// Cancels any pending MCP wait and restores local model handling.
        /// </summary>
        public static void ExitMcpRelay()
        {
            // Cancelling the pending source faults the awaiting MCP tool call with a cancellation,
            // and clearing the active flag sends later input back to normal handling.
            lock (s_mcpRelayLock)
            {
                s_mcpRelayPromptTcs?.TrySetCanceled();
                s_mcpRelayPromptTcs = null;
                s_mcpRelayActive = false;
            }
            try
            {
                var panel = s_active;
                if (panel != null)
                {
                    Eto.Forms.Application.Instance.AsyncInvoke(() =>
                    {
                        if (panel._isDisposed)
                            return;
                        try { panel.ShowSystemMessageUi("[MCP relay] Exited. Local model resumed."); }
                        catch { }
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Relay-aware Send. When relay mode is active, the user's next line completes the awaiting
        /// MCP tool call instead of going through the local orchestrator. Returns false when relay
        /// mode is not active — the caller should fall back to normal handling.
        /// </summary>
        private bool TryHandleMcpRelaySend(string text)
        {
            TaskCompletionSource<string> tcs;
            // State is read under the lock, but the exit check and completion happen outside it.
            lock (s_mcpRelayLock)
            {
                if (!s_mcpRelayActive)
                    return false;
                tcs = s_mcpRelayPromptTcs;
            }

            // "/exit-relay" is matched after trimming and ignoring case. It always leaves relay
            // mode and is consumed.
            if (string.Equals(text?.Trim(), "/exit-relay", StringComparison.OrdinalIgnoreCase))
            {
                ExitMcpRelay();
                return true;
            }

            // Relay mode is on but nobody is waiting, either because the prompt was already
            // answered or because it timed out. The line is consumed rather than sent to the local
            // model.
            if (tcs == null || tcs.Task.IsCompleted)
            {
                ShowSystemMessageUi("[MCP relay] No external client is waiting. Type /exit-relay to leave relay mode.");
                return true;
            }

            ExecuteJs($"addUserMessage({JsonEncode(text)})");
            ShowThinkingUi();
            // TrySetResult completes the MCP wait with the raw text, not the trimmed text.
            tcs.TrySetResult(text);
            lock (s_mcpRelayLock)
            {
                // The slot is cleared so a second line typed before the next
                // WaitForUserPromptAsync call gets the "No external client" notice.
                s_mcpRelayPromptTcs = null;
            }
            return true;
        }

        private bool TryHandleMcpFeedbackShortcut(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Only activate the shortcut when an MCP client actually asked for feedback. Otherwise
            // treat the input as a normal user prompt (so a user typing "rate ..." in chat still
            // gets a normal LLM response).
            if (string.IsNullOrEmpty(_pendingMcpFeedbackConversationId))
                return false;

            // The prefix must be "rate " with a space, compared without regard to case. A bare
            // "rate" falls through to normal handling.
            var trimmed = text.Trim();
            if (!trimmed.StartsWith("rate ", StringComparison.OrdinalIgnoreCase))
                return false;

            // The first word is matched by prefix, and whatever follows it becomes the comment.
            // For example, "rate bad too slow" gives rating 0 with comment "too slow", and "rate
            // good" gives rating 2 with no comment.
            var argAll = trimmed.Substring(5).Trim();
            int rating;
            string comment;
            if (argAll.StartsWith("good", StringComparison.OrdinalIgnoreCase))
            {
                rating = 2;
                comment = argAll.Substring(4).Trim();
            }
            else if (argAll.StartsWith("ok", StringComparison.OrdinalIgnoreCase))
            {
                rating = 1;
                comment = argAll.Substring(2).Trim();
            }
            else if (argAll.StartsWith("bad", StringComparison.OrdinalIgnoreCase))
            {
                rating = 0;
                comment = argAll.Substring(3).Trim();
            }
            else
            {
                // An unrecognized word returns false and keeps the pending id, so the text goes
                // through normal handling and a later valid rating can still use it.
                return false;
            }

            try
            {
                var telemetryOn = _config != null && _config.TelemetryOptIn;
                if (telemetryOn)
                {
                    // A new client is created and disposed for this single submission. Ratings map
                    // to the labels mcp_good, mcp_ok and mcp_bad, and an empty comment is sent as
                    // null.
                    using (var tc = new TelemetryClient(_config))
                    {
                        tc.SubmitConversationRating(
                            _pendingMcpFeedbackConversationId,
                            rating,
                            rating == 2 ? "mcp_good" : rating == 0 ? "mcp_bad" : "mcp_ok",
                            string.IsNullOrWhiteSpace(comment) ? null : comment,
                            new List<string> { "mcp_chat_ui_rating" });
                    }
                    ShowSystemMessageUi($"Thanks — MCP feedback recorded (rating={rating}).");
                }
                else
                {
                    // With telemetry off nothing is sent, but the input is still consumed and the
                    // pending id is cleared below.
                    ShowSystemMessageUi("Telemetry is opted-out; feedback discarded.");
                }
            }
            catch (Exception ex)
            {
                // Failures are reported to the user, and the shortcut still counts as handled.
                ShowSystemMessageUi("Failed to submit feedback: " + ex.Message);
            }

            // One-shot: clear the pending state so subsequent "rate ..." typed without an MCP
            // request goes through the normal LLM path again.
            _pendingMcpFeedbackConversationId = null;
            return true;
        }

        private void ShowPlanApprovalUi(string planText)
        {
            // The thinking indicator is hidden while the plan waits for the user's decision.
            HideThinkingUi();

            if (!_useNativeUi)
            {
                // The web UI shows the plan through the page's own approval control, with a null
                // plan sent as an empty string.
                ExecuteJs($"showPlanApproval({JsonEncode(planText ?? "")})");
                return;
            }

            AppendNativeLine("Elnerio: Review the plan before continuing. Waiting for your approval.");
            if (!string.IsNullOrWhiteSpace(planText))
                AppendNativeLine(planText);

            // The native dialog opens on a later UI cycle. By then the request may have been
            // cancelled or the orchestrator replaced, and in that case no dialog is shown.
            Eto.Forms.Application.Instance?.AsyncInvoke(() =>
            {
                if (!_isProcessing || _orchestrator == null)
                    return;

                var decision = PlanApprovalDialog.Ask(this, planText);
                ResolvePlanDecision(decision.Choice, decision.Changes);
            });
        }

        private void ResolvePlanDecision(PlanApprovalDialog.Choice choice, string changes)
        {
            if (_orchestrator == null)
                return;

            // Choosing Modify with no change text counts as approval.
            if (choice == PlanApprovalDialog.Choice.Modify && string.IsNullOrWhiteSpace(changes))
                choice = PlanApprovalDialog.Choice.Approve;

            switch (choice)
            {
                case PlanApprovalDialog.Choice.Approve:
                    ShowSystemMessageUi("Plan approved.");
                    ShowThinkingUi();
                    // Approval and modification both resume the orchestrator with a text
                    // instruction and show the thinking indicator again.
                    _orchestrator.ResolvePlanApproval("Approved - execute the plan now.");
                    break;

                case PlanApprovalDialog.Choice.Modify:
                    ShowSystemMessageUi("Changes sent: " + changes.Trim());
                    ShowThinkingUi();
                    _orchestrator.ResolvePlanApproval("Please modify the plan: " + changes.Trim());
                    break;

                default:
                    // Any other choice cancels the request through CancelActiveRequest, which
                    // re-enables input and shows this message.
                    CancelActiveRequest("Plan cancelled. You can send a new message.");
                    break;
            }
        }

        private void ShowThinkingUi()
        {
            if (_useNativeUi)
            {
                // The native UI has no thinking bubble. It uses the loading icon with a text label
                // instead.
                SetNativeLoadingIcon(true, "Thinking");
                return;
            }

            ExecuteJs("showThinking()");
        }

        private void HideThinkingUi()
        {
            if (_useNativeUi)
            {
                SetNativeLoadingIcon(false, "Thinking");
                return;
            }

            ExecuteJs("hideThinking()");
        }

        private void UpdateThinkingLabel(string label)
        {
            if (_useNativeUi)
            {
                // In native mode, updating the label also turns the loading icon on.
                SetNativeLoadingIcon(true, label);
                return;
            }

            ExecuteJs($"updateThinkingLabel({JsonEncode(label)})");
        }

        private void ApplyModelChoice(string value)
        {
            // With no config or an empty catalog for the current mode, the choice is ignored
            // without any message.
            if (_config == null) return;
            var all = ModelCatalog.ForMode(_config.AuthMode, _config.ByokProvider);
            if (all.Count == 0) return;

            // Empty value means "let the CLI pick" (for CLI subscription modes). Treat the
            // sentinel "cli-default" the same way so users can explicitly opt back into the
            // CLI default rather than selecting a specific model.
            var key = string.Equals(value, CliDefaultBridgeValue, StringComparison.OrdinalIgnoreCase)
                ? ""
                : value ?? "";

            var match = all.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));
            // A value not found in the catalog is discarded, and the selector is resynced so it
            // shows the stored model again.
            if (match == null)
            {
                SyncModelSelectorUi();
                return;
            }

            // The auth mode decides which config field receives the key: the agent CLI, the Codex
            // CLI, or the BYOK model for the current provider.
            if (_config.IsAgentCliMode)
                _config.AgentCliModel = match.Key;
            else if (_config.IsCodexMode)
                _config.CodexCliModel = match.Key;
            else
                _config.SetByokModel(_config.ByokProvider, match.Key);

            _config.Save();

            var driverLbl = _config.IsCodexMode ? "Codex" : "Claude Code";
            // The "CLI default" wording is used only for an empty key outside BYOK mode. The
            // driver name is Codex in Codex mode and Claude Code otherwise.
            ShowSystemMessageUi(match.Key.Length == 0 && !_config.IsByokMode
                ? $"Model: CLI default. {driverLbl} uses the model from its own configuration."
                : $"Model: {match.Label}. Used for your next message.");

            SyncModelSelectorUi();
            RefreshAccessModeIndicator();
        }

        private void SyncModelSelectorUi()
        {
            // A null config yields an empty list, so the web selector is hidden and the native
            // dropdown gets nothing to show.
            var models = _config != null
                ? ModelCatalog.ForMode(_config.AuthMode, _config.ByokProvider)
                : (IReadOnlyList<ModelChoice>)Array.Empty<ModelChoice>();
            var current = _config?.ActiveModelKey ?? "";

            if (_useNativeUi)
            {
                SyncNativeModelDropdown(models, current);
                return;
            }

            var title = _config == null ? ""
                : _config.IsAgentCliMode ? "Claude Code model"
                : _config.IsCodexMode ? "Codex model"
                : "BYOK model";

            var arr = new JArray();
            foreach (var c in models)
            {
                // An empty key would be an empty option value, so it is sent as
                // CliDefaultBridgeValue. ApplyModelChoice maps that back to the empty key.
                arr.Add(new JObject
                {
                    ["v"] = c.Key.Length == 0 ? CliDefaultBridgeValue : c.Key,
                    ["l"] = c.Label
                });
            }

            var payload = new JObject
            {
                ["visible"] = models.Count > 0,
                ["title"] = title,
                ["selected"] = current.Length == 0 ? CliDefaultBridgeValue : current,
                ["items"] = arr
            };
            ExecuteJs("setModelCatalog(" + JsonHelper.ToJson(payload) + ")");
        }

        private void ClearChatUi()
        {
            // Resets per-session fields and the visible transcript. _displayMessages and
            // _activeChatId are not changed here.
            _pendingViewportImage = null;
            _pendingViewportMetadata = null;
            if (_nativeInput != null)
                _nativeInput.Text = "";
            _sessionCostUsd = 0;

            if (_useNativeUi)
            {
                HideNativeResponseRating();
                if (_nativeTranscript != null)
                    _nativeTranscript.Text = "";
                ShowSystemMessageUi("New chat started.");
                return;
            }

            ExecuteJs("clearChat()");
        }

        private void ShowSettings()
        {
            // If a dialog is already open, focus it instead of creating a second one.
            if (_isSettingsDialogOpen)
            {
                BringSettingsDialogToFront();
                return;
            }

            // The flag is set before the dialog is built, so a second call made while it opens
            // goes to BringSettingsDialogToFront instead.
            _isSettingsDialogOpen = true;

            try
            {
                if (_config == null)
                {
                    // A missing config is replaced with defaults, so the dialog always has an
                    // object to edit.
                    _config = new AIConfig();
                    Rhino.RhinoApp.WriteLine("[Rhino Elnerio] Config was null — using defaults.");
                }

                var dialog = new SettingsDialog(_config);
                _settingsDialog = dialog;

                try
                {
                    // Setting the owner can throw when the panel has no usable parent window. The
                    // dialog then opens without an owner.
                    var owner = ParentWindow;
                    if (owner != null)
                        dialog.Owner = owner;
                }
                catch { }

                // Once shown, raise to the front with TopMost.
                dialog.Shown += (s, e) =>
                {
                    try
                    {
                        dialog.Topmost = true;
                        dialog.Focus();
                    }
                    catch { }
                };

                // All settings work happens here, because Show below is non-modal and returns at
                // once.
                dialog.Closed += (s, e) =>
                {
                    try
                    {
                        if (dialog.Result == Eto.Forms.DialogResult.Ok)
                        {
                            // The dialog's config replaces the shared one and is saved before the
                            // orchestrator is rebuilt and the UI resynced, so those calls see the
                            // new values.
                            _config = dialog.Config;
                            _config.Save();
                            InitializeOrchestrator();
                            ShowSystemMessageUi("Settings saved. Reinitializing Elnerio...");
                            SyncModelSelectorUi();
                            RecheckShell();
                            ApplyConfiguredTheme();
                            RefreshAccessModeIndicator();
                            // Safe mode on the page is the inverse of ScriptExecutionEnabled.
                            if (!_useNativeUi)
                                ExecuteJs($"setSafeMode({(_config.ScriptExecutionEnabled ? "false" : "true")})");
                            // Start or stop MCP desktop to match the saved config.
                            if (_config.IsMcpDesktopMode)
                                EnsureMcpDesktopStarted(announce: true);
                            else
                                EnsureLocalModeMcpAutoStarted(announce: true);
                            RefreshAdminToolbarStateUi();
                        }
                    }
                    catch (Exception ex)
                    {
                        try { Rhino.RhinoApp.WriteLine("[Rhino Elnerio] Settings close handler error: " + ex); }
                        catch { }
                    }
                    finally
                    {
                        // Runs whether the dialog was accepted, cancelled or its handler threw, so
                        // the dialog can always be reopened.
                        _isSettingsDialogOpen = false;
                        _settingsDialog = null;
                        // Dispose on the next UI slice so the Closed handler chain
                        // doesn't get yanked out from under the later code paths.
                        Eto.Forms.Application.Instance?.AsyncInvoke(() =>
                        {
                            try { dialog.Dispose(); }
                            catch { }
                        });
                    }
                };

                dialog.Show();

                // Nudge the dialog onto the top of the Z-order after the show call returns.
                try
                {
                    dialog.Topmost = true;
                    dialog.Focus();
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Clears the flag when opening fails, so the next attempt tries again instead of
                // looking for a dialog that does not exist.
                _isSettingsDialogOpen = false;
                try { Rhino.RhinoApp.WriteLine("[Rhino Elnerio] Settings dialog exception: " + ex); }
                catch { }
                ShowError("Settings dialog failed: " + ex.Message);
            }
        }

        private void BringSettingsDialogToFront()
        {
            var dlg = _settingsDialog;
            // The flag is set but no dialog is recorded. Resetting it lets the next ShowSettings
            // call build a new dialog.
            if (dlg == null)
            {
                // Stale flag. Reset and let the caller open a fresh dialog.
                _isSettingsDialogOpen = false;
                Rhino.RhinoApp.WriteLine("[Rhino Elnerio] Settings dialog flag was stale — resetting.");
                return;
            }

            try
            {
                // A minimized dialog is restored before being raised, because focusing alone does
                // not bring it back.
                if (dlg.WindowState == Eto.Forms.WindowState.Minimized)
                    dlg.WindowState = Eto.Forms.WindowState.Normal;
                dlg.Visible = true;
                dlg.Topmost = true;
                dlg.Focus();
            }
            catch (Exception ex)
            {
                try { Rhino.RhinoApp.WriteLine("[Rhino Elnerio] Settings bring-to-front error: " + ex); }
                catch { }
            }
        }

        /// <summary>
        /// Called when the MCP state changes. Re-reads the config on the active panel and
        /// refreshes the admin toolbar state.
        /// </summary>
        internal static void NotifyMcpStateChanged()
        {
            // Runs as a static method, so it acts on whichever panel is currently active and does
            // nothing if there is none.
            var panel = s_active;
            if (panel == null)
                return;

            try
            {
                Eto.Forms.Application.Instance?.AsyncInvoke(() =>
                {
                    if (panel._isDisposed)
                        return;
                    try
                    {
                        // The config is reloaded from storage, replacing the panel's in-memory
                        // instance. Errors are swallowed so a failed reload does not interrupt the
                        // caller.
                        panel._config = AIConfig.Load();
                        panel.RefreshAdminToolbarStateUi();
                    }
                    catch { }
                });
            }
            catch { }
        }

    }
}
