// Stand-in for RhinoCommon's RhinoApp: the command line. Typed lines come in through PostCommandLine
// (the host's reader thread, or a test); the UI thread turns the loop: queued UI work, Eto work and timers,
// Idle, then each line. A line naming a command runs it; prompts take the following lines.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Rhino.Commands;

namespace Rhino
{
    public static partial class RhinoApp
    {
        private static readonly BlockingCollection<string> s_lines = new BlockingCollection<string>();
        // Prompt answers given ahead: the words after a command name. A typed line's words fall back to typed
        // lines when used up; a script's (RunScript) cancel the prompt instead.
        private static readonly Stack<(Queue<string> Tokens, bool Typed)> s_answers = new Stack<(Queue<string>, bool)>();

        /// <summary>Host side: the built-in commands RunScript knows, by English name (the document's part adds them).</summary>
        internal static readonly Dictionary<string, Func<RhinoDoc, Queue<string>, bool>> BuiltInCommands = DocCommands();

        /// <summary>Host side: handles a line that acts on open windows (show, click N, ...); returns true when it did.</summary>
        public static Func<string, bool> HostWords { get; set; }

        /// <summary>Host side: queues a typed line.</summary>
        public static void PostCommandLine(string line) => s_lines.Add(line ?? "");

        /// <summary>Host side: no more lines will come (end of input).</summary>
        public static void EndCommandLineInput() => s_lines.CompleteAdding();

        /// <summary>Host side: makes the calling thread the UI thread and lets modal dialogs run this loop.</summary>
        public static void BecomeUiThread()
        {
            Eto.Forms.Application.UiThreadId = Thread.CurrentThread.ManagedThreadId;
            Eto.Forms.Application.ModalLoop = RunUntil;
        }

        /// <summary>Host side: one turn of the UI loop without input: queued work, Eto work, due timers, Idle.</summary>
        public static void PumpOnce()
        {
            RunPendingUiWork();
            Eto.Forms.Application.RunPendingWork();
            Eto.Forms.UITimer.RunDueTimers();
            RaiseIdle();
        }

        /// <summary>Waits for the next typed line that is not a host word, turning the loop meanwhile; null at end of input.</summary>
        public static string ReadCommandLine()
        {
            while (true)
            {
                PumpOnce();
                if (s_lines.TryTake(out var line, 20))
                {
                    if (HostWords != null && HostWords(line)) continue;
                    return line;
                }
                if (s_lines.IsCompleted) return null;
            }
        }

        /// <summary>Turns the loop until the condition holds or input ends; typed lines other than host words are refused.</summary>
        public static void RunUntil(Func<bool> done)
        {
            while (!done())
            {
                PumpOnce();
                if (done()) return;
                if (s_lines.TryTake(out var line, 20))
                {
                    if (HostWords != null && HostWords(line)) continue;
                    if (line.Trim().Length > 0) WriteLine("[Rhino] A dialog is open; use show, click, type, pick, check, key or close.");
                }
                else if (s_lines.IsCompleted) return;
            }
        }

        /// <summary>A prompt's answer: the next token of a running script, else the next typed line; null when cancelled.</summary>
        internal static string ReadPromptLine(string prompt)
        {
            if (s_answers.Count > 0)
            {
                var top = s_answers.Peek();
                if (top.Tokens.Count > 0) return top.Tokens.Dequeue();
                if (!top.Typed) return null;
            }
            Console.WriteLine(prompt);
            return ReadCommandLine();
        }

        /// <summary>Host side: reads and runs lines until "exit" or the end of input.</summary>
        public static void RunCommandLine()
        {
            BecomeUiThread();
            while (true)
            {
                var line = ReadCommandLine();
                if (line == null) return;
                var trimmed = line.Trim();
                if (trimmed.Length == 0) continue;
                if (string.Equals(trimmed, "exit", StringComparison.OrdinalIgnoreCase)) return;
                RunTypedLine(trimmed);
            }
        }

        /// <summary>Runs one typed line: its first word names the command, the rest answer its prompts.</summary>
        public static Result RunTypedLine(string line)
        {
            var tokens = Tokenize(line);
            if (tokens.Count == 0) return Result.Nothing;
            var name = tokens.Dequeue();
            var command = Command.Find(name);
            if (command == null)
            {
                if (BuiltInCommands.TryGetValue(Bare(name), out var builtIn))
                    return builtIn(ActiveDoc(), tokens) ? Result.Success : Result.Failure;
                WriteLine($"Unknown command: {name}");
                return Result.UnknownCommand;
            }
            var result = RunWithAnswers(command, RunMode.Interactive, tokens, typed: true);
            if (result != Result.Success) WriteLine($"Command '{command.EnglishName}' result: {result}");
            return result;
        }

        /// <summary>Runs a script: each command in it, with the words after it answering its prompts.</summary>
        public static bool RunScript(string script, bool echo)
        {
            if (echo) WriteLine(script);
            var tokens = Tokenize(script);
            bool ok = true;
            while (tokens.Count > 0)
            {
                var name = tokens.Dequeue();
                if (string.Equals(Bare(name), "Enter", StringComparison.OrdinalIgnoreCase)) continue;
                var command = Command.Find(name);
                if (command != null)
                {
                    ok &= RunWithAnswers(command, RunMode.Scripted, tokens, typed: false) == Result.Success;
                }
                else if (BuiltInCommands.TryGetValue(Bare(name), out var builtIn))
                {
                    ok &= builtIn(ActiveDoc(), tokens);
                }
                else
                {
                    WriteLine($"Unknown command: {name}");
                    return false;
                }
            }
            return ok;
        }

        private static Result RunWithAnswers(Command command, RunMode mode, Queue<string> answers, bool typed)
        {
            s_answers.Push((answers, typed));
            try { return command.Execute(ActiveDoc(), mode); }
            catch (Exception ex)
            {
                WriteLine($"[Rhino] Command '{command.EnglishName}' failed: {ex.GetType().Name}: {ex.Message}");
                return Result.Failure;
            }
            finally { s_answers.Pop(); }
        }

        private static string Bare(string name) => name.TrimStart('_', '-', '!');

        /// <summary>Splits on spaces; "double quotes" keep a token whole.</summary>
        private static Queue<string> Tokenize(string text)
        {
            var tokens = new Queue<string>();
            var sb = new StringBuilder();
            bool quoted = false, any = false;
            foreach (var ch in text ?? "")
            {
                if (ch == '"') { quoted = !quoted; any = true; continue; }
                if (char.IsWhiteSpace(ch) && !quoted)
                {
                    if (any) tokens.Enqueue(sb.ToString());
                    sb.Clear();
                    any = false;
                    continue;
                }
                sb.Append(ch);
                any = true;
            }
            if (any) tokens.Enqueue(sb.ToString());
            return tokens;
        }

        /// <summary>The active document, when the document's part provides RhinoDoc.ActiveDoc.</summary>
        internal static RhinoDoc ActiveDoc() =>
            typeof(RhinoDoc).GetProperty("ActiveDoc", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as RhinoDoc;

        internal static uint ActiveDocSerialNumber()
        {
            var doc = ActiveDoc();
            var p = typeof(RhinoDoc).GetProperty("RuntimeSerialNumber");
            return doc != null && p != null ? Convert.ToUInt32(p.GetValue(doc)) : 0u;
        }
    }
}
