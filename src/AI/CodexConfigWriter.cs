/*
 * Keeps a TOML config file's mcp_servers.rhino entry, and a root-level startup grace key, in the
 * shape this writer produces. TryApply scans the text into Line records with TryScan and refuses
 * layouts that CheckEditable rejects. It then drops every rhino table set and splices in a fresh
 * block from BuildServerBlock, keeping the file's BOM and newline style. ReadEntry runs the same
 * scanner to fill a RhinoEntry, which GetStaleReasons compares against the constants here to list
 * every difference. The scanner only tells line shapes apart (comments, headers, key lines,
 * continuations of multi-line values), and small readers plus TomlString handle single values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// The constants are both what BuildServerBlock writes and the floor GetStaleReasons checks
    /// against. The timeouts and the grace value are minimums, so a larger value in the file is not
    /// reported as stale.
    /// </summary>
    public static class CodexConfigWriter
    {
        public const string ServerName = "rhino";
        public const double StartupTimeoutSec = 60;
        public const double ToolTimeoutSec = 180;
        public const string ApprovalMode = "approve";
        /// <summary>
        /// The grace key belongs to the root table, before any header. TryApply only recognises it
        /// there, and ReadEntry only reads it while no header is active.
        /// </summary>
        public const string StartupGraceKey = "mcp_optional_startup_grace_ms";
        public const int StartupGraceMs = 30000;

        /// <summary>
        /// Uses CODEX_HOME when it is set to something other than whitespace, otherwise a .codex
        /// folder in the user profile. The chosen directory is trimmed before config.toml is joined
        /// to it.
        /// </summary>
        public static string GetConfigPath()
        {
            var codexHome = Environment.GetEnvironmentVariable("CODEX_HOME");
            if (String.IsNullOrWhiteSpace(codexHome))
                codexHome = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
            return Path.Combine(codexHome.Trim(), "config.toml");
        }

        /// <summary>
        /// Every emitted line ends with newline, and one blank line separates the main table from
        /// its env table. With launchArguments null the args line is the fixed module launch;
        /// otherwise each argument is written through TomlString, in order.
        /// </summary>
        public static string BuildServerBlock(string pythonPath, string resourcesDir, string newline = "\n", string[] launchArguments = null)
        {
            var block = new StringBuilder();
            block.Append("[mcp_servers.rhino]").Append(newline);
            block.Append("command = ").Append(TomlString(pythonPath)).Append(newline);
            block.Append(launchArguments == null ? "args = [\"-m\", \"rhino_mcp.server\"]"
                : "args = [" + String.Join(", ", launchArguments.Select(TomlString)) + "]").Append(newline);
            // TomlFloat writes 60 as 60.0 and 180 as 180.0, so both timeouts are TOML floats
            // rather than integers.
            block.Append("startup_timeout_sec = ").Append(TomlFloat(StartupTimeoutSec)).Append(newline);
            block.Append("tool_timeout_sec = ").Append(TomlFloat(ToolTimeoutSec)).Append(newline);
            block.Append("default_tools_approval_mode = ").Append(TomlString(ApprovalMode)).Append(newline);
            block.Append(newline);
            block.Append("[mcp_servers.rhino.env]").Append(newline);
            block.Append("PYTHONIOENCODING = \"utf-8\"").Append(newline);
            block.Append("PYTHONUTF8 = \"1\"").Append(newline);
            // A blank resourcesDir leaves the env table with just the two encoding keys.
            if (!String.IsNullOrWhiteSpace(resourcesDir))
                block.Append("RHINO_ELNERIO_RESOURCES_DIR = ")
                     .Append(TomlString(resourcesDir)).Append(newline);
            return block.ToString();
        }

        // True when the block was written; false with a reason when the file is
        // one the writer will not treat as safe to edit.
        public static bool TryApply(string existing, string pythonPath, string resourcesDir,
            out string updated, out string refusal, string[] launchArguments = null)
        {
            updated = null;
            refusal = null;
            // A blank interpreter path is refused before the file is scanned, and updated stays
            // null.
            if (String.IsNullOrWhiteSpace(pythonPath))
            {
                refusal = "no Python interpreter path was provided";
                return false;
            }
            existing = existing ?? "";

            // A leading BOM is removed so the scanner never sees it as part of the first key, and
            // it is restored when the result is joined. A single CRLF anywhere makes the whole
            // output CRLF; otherwise every line ends with LF.
            bool bom = existing.Length > 0 && existing[0] == '\uFEFF';
            if (bom) existing = existing.Substring(1);
            var newline = existing.Contains("\r\n") ? "\r\n" : "\n";

            List<Line> lines;
            // Both checks must pass before anything is edited. Either failure returns false with
            // its refusal text and leaves updated null.
            if (!TryScan(existing, out lines, out refusal)) return false;
            if (!CheckEditable(lines, out refusal)) return false;

            // One pass over an existing file drops every rhino table set,
            // keeping comments that lead into the next table, and remembers
            // where the first rhino table stood.
            var prefix = new List<string>();
            // prefix collects the output lines. firstConsumed is the prefix index of the first
            // header of any kind, which is the end of the root table. graceLine is the prefix
            // index where the managed block will go, taken from the first rhino header. hasGrace
            // records whether the root already had the grace key.
            int graceLine = -1, firstConsumed = -1;
            bool hasGrace = false;
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].IsHeader && firstConsumed < 0) firstConsumed = prefix.Count;
                // Only a root-level grace key is handled here. A value of 30000 or more is kept
                // verbatim, trailing comment included. A smaller or unparseable value is replaced
                // by the key set to 30000.
                if (firstConsumed < 0 && IsGraceKey(lines[i]))
                {
                    hasGrace = true;
                    var current = ParseNumber(lines[i].ValueText);
                    prefix.Add(current.HasValue && current.Value >= StartupGraceMs ? lines[i].Text
                        : StartupGraceKey + " = " + StartupGraceMs.ToString(CultureInfo.InvariantCulture));
                    continue;
                }
                if (!IsOwnedHeader(lines[i]))
                {
                    prefix.Add(lines[i].Text);
                    continue;
                }
                // An owned section runs to the next header of any kind, or to end of file. Walking
                // back from there keeps only the comment lines directly above that header; the
                // walk stops at a blank or key line and never reaches the rhino header. Everything
                // else in the section is dropped. Setting i to section - 1 resumes the loop at the
                // next header, so a following [mcp_servers.rhino.env] is consumed the same way.
                int section = NextHeaderIndex(lines, i + 1);
                int start = section;
                while (start - 1 > i && lines[start - 1].IsComment) start--;
                if (graceLine < 0) graceLine = prefix.Count;
                for (int k = start; k < section; k++) prefix.Add(lines[k].Text);
                i = section - 1;
            }

            // The block is built with LF so it can be split into lines. TrimEnd removes the final
            // newline so Split adds no empty last entry, while the blank line between the two
            // tables survives. The lines are rejoined later with the file's own newline.
            var block = BuildServerBlock(pythonPath.Trim(), resourcesDir, "\n", launchArguments)
                .TrimEnd('\n').Split('\n');
            // With no rhino table in the file, trailing blank lines are dropped and the block goes
            // at the end.
            if (graceLine < 0)
            {
                while (prefix.Count > 0 && prefix[prefix.Count - 1].Trim().Length == 0)
                    prefix.RemoveAt(prefix.Count - 1);
                graceLine = prefix.Count;
            }

            // Example: for "model = 'x'", "[other]", "a=1", firstConsumed is 1 and graceLine
            // becomes 3. The key goes in at 1 (graceLine 4), then a blank line at 2 (graceLine 5).
            // The block lands after a blank line that follows a=1.
            if (!hasGrace)
            {
                // The key goes just before the first header, or, if the file has no header, where
                // the block goes. It then backs up over blank lines so it sits right after the
                // last root line.
                int insert = firstConsumed < 0 ? graceLine : firstConsumed;
                while (insert > 0 && prefix[insert - 1].Trim().Length == 0) insert--;
                prefix.Insert(insert, StartupGraceKey + " = " + StartupGraceMs.ToString(CultureInfo.InvariantCulture));
                // Each insertion at or before graceLine moves the block position down by one.
                if (insert <= graceLine) graceLine++;
                var next = insert + 1;
                // A blank line separates the new key from a following non-blank line. This is
                // skipped when that position is where the block goes, because the block adds its
                // own separator.
                if (next < prefix.Count && next != graceLine && prefix[next].Trim().Length > 0)
                {
                    prefix.Insert(next, "");
                    if (next <= graceLine) graceLine++;
                }
            }
            // One blank line is added only on a side whose neighbour is not already blank. On a
            // later run the blank above the old header stays in prefix and is reused rather than
            // doubled.
            var managed = new List<string>();
            if (graceLine > 0 && prefix[graceLine - 1].Trim().Length > 0) managed.Add("");
            managed.AddRange(block);
            if (graceLine < prefix.Count && prefix[graceLine].Trim().Length > 0) managed.Add("");
            prefix.InsertRange(graceLine, managed);

            // The result always ends with one newline in the file's style.
            updated = (bom ? "\uFEFF" : "") + String.Join(newline, prefix) + newline;
            return true;
        }

        // The rhino table as read from the file (a literal [mcp_servers.rhino]
        // header or a key directly under one).
        public sealed class RhinoEntry
        {
            public bool Found;
            public bool Unreadable;            // present, but not a path the editor owns
            public string Command;
            public string[] Arguments;
            /// <summary>
            /// Only an explicit false counts as disabled; a missing or unparseable value leaves
            /// null.
            /// </summary>
            public bool? Enabled;
            public double? StartupTimeoutSec;
            public double? ToolTimeoutSec;
            public string ApprovalMode;
            public string ResourcesDir;
            public double? StartupGraceMs;
        }

        // Every rhino table set: [mcp_servers.rhino] and any sub-table such as
        // [mcp_servers.rhino.env] or [mcp_servers.rhino.tools.search-docs].
        // mcp_servers.rhino.x keys are dotted and count. Inline tables, array
        // tables and dotted keys use a layout the editor cannot own correctly.
        public static RhinoEntry ReadEntry(string text)
        {
            var entry = new RhinoEntry();
            // Every leading BOM character is trimmed, not just one.
            text = (text ?? "").TrimStart('\uFEFF');
            List<Line> lines;
            string scanError;
            if (!TryScan(text, out lines, out scanError))
            {
                // Unscannable, but if it names the rhino server it counts as
                // found and unreadable.
                entry.Found = text.IndexOf("mcp_servers", StringComparison.Ordinal) >= 0
                      && text.IndexOf(ServerName, StringComparison.Ordinal) >= 0;
                entry.Unreadable = entry.Found;
                return entry;
            }

            // A null activeHeader means keys still belong to the root table.
            List<string> activeHeader = null;
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                if (line.IsHeader)
                {
                    activeHeader = line.Path;
                    // An array-table header does not set Found here, but keys under it are still
                    // matched by their full path below.
                    if (!line.IsArrayTable && IsOwnedPath(line.Path)) entry.Found = true;
                    continue;
                }
                // Blank lines, comments and continuation lines have no KeyPath. The args branch
                // gathers its own continuation lines.
                if (line.KeyPath == null) continue;
                if (activeHeader == null && IsGraceKey(line))
                {
                    entry.StartupGraceMs = ParseNumber(line.ValueText);
                    continue;
                }

                // The header path and key path are joined. Both [mcp_servers] with rhino.command
                // and a root key mcp_servers.rhino.command therefore reach the rhino check and end
                // up Unreadable.
                var fullPath = new List<string>(activeHeader ?? new List<string>());
                fullPath.AddRange(line.KeyPath);
                if (fullPath.Count < 2 || fullPath[0] != "mcp_servers" || fullPath[1] != ServerName)
                    continue;

                entry.Found = true;
                if (line.KeyPath.Count != 1 || activeHeader == null || !IsOwnedPath(activeHeader))
                {
                    // Only direct keys under an owned header are read; anything
                    // else (inline, dotted) needs hand editing.
                    entry.Unreadable = true;
                    continue;
                }
                // Depth 2 is [mcp_servers.rhino] itself, and depth 3 with env is its env table.
                // Keys in other sub-tables, and unknown keys in the main table, mark the entry
                // found but are not read.
                var tableDepth = activeHeader.Count;
                var key = line.KeyPath[0];
                var value = line.ValueText;
                if (tableDepth == 2)
                {
                    if (key == "command") entry.Command = ParseString(value);
                    else if (key == "args")
                    {
                        // Logical value: the array may run across lines, so the
                        // element count must not touch the file's line indices.
                        var logical = new StringBuilder(value);
                        // Continuation lines are joined with '\n' so a '#' comment inside the
                        // array ends at the line break. Example: "[", "\"-m\",",
                        // "\"rhino_mcp.server\"]" yields the two arguments.
                        for (int k = i + 1; k < lines.Count && lines[k].Continuation; k++)
                            logical.Append('\n').Append(lines[k].Text);
                        entry.Arguments = ParseStringArray(logical.ToString());
                    }
                    else if (key == "enabled") entry.Enabled = ParseBool(value);
                    else if (key == "startup_timeout_sec") entry.StartupTimeoutSec = ParseNumber(value);
                    else if (key == "tool_timeout_sec") entry.ToolTimeoutSec = ParseNumber(value);
                    else if (key == "default_tools_approval_mode") entry.ApprovalMode = ParseString(value);
                }
                else if (tableDepth == 3 && activeHeader[2] == "env" && key == "RHINO_ELNERIO_RESOURCES_DIR")
                    entry.ResourcesDir = ParseString(value);
            }
            return entry;
        }

        // Why the entry is not what this writer would produce. Empty when it
        // matches.
        public static List<string> GetStaleReasons(RhinoEntry entry, string currentResourcesDir,
            Func<string, bool> fileExists,
            string[] expectedArguments = null)
        {
            // A missing or unreadable entry returns the single reason "not configured". Otherwise
            // each check adds its own reason, so one entry can produce several, and an empty list
            // means it matches.
            var reasons = new List<string>();
            if (entry == null || !entry.Found)
            {
                reasons.Add("not configured");
                return reasons;
            }
            if (entry.Unreadable)
                reasons.Add("rhino entry uses an inline or dotted-key layout");
            if (entry.Enabled == false) reasons.Add("rhino server is disabled");
            // fileExists is consulted only for rooted command paths, so a bare command name
            // passes. A null callback skips the existence check.
            if (String.IsNullOrWhiteSpace(entry.Command))
                reasons.Add("no command");
            else if (Path.IsPathRooted(entry.Command) && fileExists != null && !fileExists(entry.Command))
                reasons.Add("Python not found at " + entry.Command);
            // Compared case-insensitively; a missing approval mode counts as different.
            if (!String.Equals(entry.ApprovalMode, ApprovalMode, StringComparison.OrdinalIgnoreCase))
                reasons.Add("Rhino tools are not auto-approved");
            // Without expectedArguments the reference is the same module launch that
            // BuildServerBlock writes by default. Null Arguments, such as from an unparseable
            // array, always differ.
            if (!SameArguments(entry.Arguments, expectedArguments ?? new[] { "-m", "rhino_mcp.server" }))
                reasons.Add("Rhino launch arguments are missing or unsupported; run connection setup");
            // A missing timeout counts as too short, the same as one below the minimum. 60 or more
            // passes.
            if (!entry.StartupTimeoutSec.HasValue || entry.StartupTimeoutSec.Value < StartupTimeoutSec)
                reasons.Add("startup timeout too short");
            if (!entry.StartupGraceMs.HasValue || entry.StartupGraceMs.Value < StartupGraceMs)
                reasons.Add("Codex may start before Rhino tools are ready");
            if (!entry.ToolTimeoutSec.HasValue || entry.ToolTimeoutSec.Value < ToolTimeoutSec)
                reasons.Add("tool timeout too short");
            // The install location is compared only when the caller supplies one. An entry without
            // RHINO_ELNERIO_RESOURCES_DIR then fails, because SamePath returns false for a blank
            // side.
            if (!String.IsNullOrWhiteSpace(currentResourcesDir) && !SamePath(entry.ResourcesDir, currentResourcesDir))
                reasons.Add("points at a different Elnerio install");
            return reasons;
        }

        // Two spellings of the same file location count as one (case, separator
        // style, .\ segments).
        internal static bool SamePath(string a, string b)
        {
            // Blank on either side returns false, even when both are blank.
            if (String.IsNullOrWhiteSpace(a) || String.IsNullOrWhiteSpace(b)) return false;
            return String.Equals(NormalizePath(a), NormalizePath(b), StringComparison.OrdinalIgnoreCase);
        }

        // The "-I <script> launch" form compares its script by path; any other
        // form must match token by token.
        internal static bool SameArguments(string[] actual, string[] expected)
        {
            if (actual == null || expected == null) return false;
            // Example: expected {"-I", "C:/x/launch.py", "launch"} matches actual {"-I",
            // "c:\\X\\launch.py", "launch"}. Other forms must match in length, order and ordinal
            // text, and null on either side fails.
            if (expected.Length == 3 && expected[0] == "-I" && expected[2] == "launch")
                return actual.Length == 3 && actual[0] == "-I" && actual[2] == "launch"
                    && SamePath(actual[1], expected[1]);
            return actual.SequenceEqual(expected, StringComparer.Ordinal);
        }

        /// <summary>
        /// Turns forward slashes into backslashes, resolves the path with Path.GetFullPath
        /// (relative paths against the current directory), and trims trailing backslashes, so
        /// "C:/Tools/py/" becomes "C:\Tools\py". If GetFullPath throws, the unresolved text is
        /// kept.
        /// </summary>
        static string NormalizePath(string p)
        {
            p = p.Trim().Replace('/', '\\');
            try { p = Path.GetFullPath(p); } catch { }
            return p.TrimEnd('\\');
        }

        // ------------------------------------------------------------ scanning

        sealed class Line
        {
            public string Text;
            public bool IsHeader;
            public bool IsArrayTable;
            public List<string> Path;       // the table header path
            public List<string> KeyPath;    // a key line's (possibly dotted) key
            public string ValueText;
            public bool IsComment;
            public bool Continuation;       // a continuation of the previous value
        }

        /// <summary>
        /// Tracks which kind of multi-line string, if any, is still open at the end of a line.
        /// </summary>
        enum ValueState { None, MultiBasic, MultiLiteral }

        // Line scanner for the TOML shapes this file uses. Multi-line values
        // (""" or ''' strings; arrays that run across lines) are treated as
        // values so their contents can never be mistaken for table headers.
        // Unterminated values are refused rather than guessed at.
        static bool TryScan(string text, out List<Line> lines, out string error)
        {
            lines = new List<Line>();
            error = null;
            // CRLF is folded to LF first, so each line's Text has no carriage return.
            var raw = text.Replace("\r\n", "\n").Split('\n');
            int count = raw.Length;
            if (count > 0 && raw[count - 1].Length == 0) count--; // split artefact, not a blank line
            var state = ValueState.None;
            int depth = 0;
            for (int i = 0; i < count; i++)
            {
                var line = new Line { Text = raw[i] };
                lines.Add(line);

                // While a string or bracket is open from an earlier line, the line is only fed to
                // ScanValue. A '[' at its start is never read as a header.
                if (state != ValueState.None || depth > 0)
                {
                    line.Continuation = true;
                    ScanValue(raw[i], 0, ref state, ref depth);
                    continue;
                }
                var s = raw[i];
                var t = s.TrimStart();
                if (t.Length == 0) continue;
                if (t[0] == '#') { line.IsComment = true; continue; }
                int indent = s.Length - t.Length;
                if (t[0] == '[')
                {
                    line.IsHeader = true;
                    line.IsArrayTable = t.StartsWith("[[", StringComparison.Ordinal);
                    // Parsing starts after the one or two opening brackets.
                    int p = indent + (line.IsArrayTable ? 2 : 1);
                    line.Path = ParseKeyPath(s, ref p, ']');
                    if (line.Path == null)
                    {
                        error = "could not read the table header on line " + (i + 1);
                        return false;
                    }
                }
                else
                {
                    int p = indent;
                    line.KeyPath = ParseKeyPath(s, ref p, '=');
                    if (line.KeyPath == null)
                    {
                        error = "could not read line " + (i + 1);
                        return false;
                    }
                    // ParseKeyPath leaves p on the '=', so the value starts just after it.
                    // Scanning from there lets an opening """ or [ carry state or depth to the
                    // following lines.
                    int start = p + 1; // past the '='
                    line.ValueText = s.Substring(Math.Min(start, s.Length));
                    ScanValue(s, start, ref state, ref depth);
                }
            }
            // A value still open at the end of the file is refused rather than closed by
            // guesswork.
            if (state != ValueState.None || depth > 0)
            {
                error = "the file ends inside an unterminated string or array";
                return false;
            }
            return true;
        }

        // Consume a value from i, updating state and bracket depth, ignoring
        // brackets inside strings and comments. Returns when the line ends,
        // with the value closed or still open.
        static void ScanValue(string s, int i, ref ValueState state, ref int depth)
        {
            while (i < s.Length)
            {
                if (state == ValueState.MultiBasic)
                {
                    // A backslash skips the next character, so an escaped quote cannot close the
                    // multi-line string.
                    if (s[i] == '\\') { i += 2; continue; }
                    if (String.CompareOrdinal(s, i, "\"\"\"", 0, 3) == 0)
                    {
                        i += 3;
                        while (i < s.Length && s[i] == '"') i++; // 1-2 quotes belong to the string
                        state = ValueState.None;
                        continue;
                    }
                    i++;
                    continue;
                }
                if (state == ValueState.MultiLiteral)
                {
                    if (String.CompareOrdinal(s, i, "'''", 0, 3) == 0)
                    {
                        i += 3;
                        while (i < s.Length && s[i] == '\'') i++;
                        state = ValueState.None;
                        continue;
                    }
                    i++;
                    continue;
                }

                char c = s[i];
                // A '#' outside any string ends the value part of the line.
                if (c == '#') return;
                // Triple quotes are checked before single quotes, so """ opens a multi-line string
                // instead of reading as an empty string plus a quote.
                if (String.CompareOrdinal(s, i, "\"\"\"", 0, 3) == 0) { state = ValueState.MultiBasic; i += 3; continue; }
                if (String.CompareOrdinal(s, i, "'''", 0, 3) == 0) { state = ValueState.MultiLiteral; i += 3; continue; }
                if (c == '"')
                {
                    i++;
                    while (i < s.Length && s[i] != '"') i += s[i] == '\\' ? 2 : 1;
                    i++;
                    continue;
                }
                if (c == '\'')
                {
                    i = s.IndexOf('\'', i + 1);
                    if (i < 0) return;
                    i++;
                    continue;
                }
                if (c == '[' || c == '{') depth++;
                else if (c == ']' || c == '}') { if (depth > 0) depth--; }
                i++;
            }
        }

        // Parse a bare/quoted key or a (possibly dotted) key path beginning at
        // pos. terminator is ']' for a table header, '=' for a key line.
        static List<string> ParseKeyPath(string s, ref int pos, char terminator)
        {
            var path = new List<string>();
            while (true)
            {
                while (pos < s.Length && (s[pos] == ' ' || s[pos] == '\t')) pos++;
                if (pos >= s.Length) return null;
                char c = s[pos];
                if (c == '"')
                {
                    var sb = new StringBuilder();
                    pos++;
                    while (pos < s.Length && s[pos] != '"')
                    {
                        if (s[pos] == '\\' && pos + 1 < s.Length)
                        {
                            pos++;
                            sb.Append(Unescape(s, ref pos));
                            continue;
                        }
                        sb.Append(s[pos++]);
                    }
                    // A quoted key with no closing quote fails the whole line.
                    if (pos >= s.Length) return null;
                    pos++;
                    path.Add(sb.ToString());
                }
                else if (c == '\'')
                {
                    int end = s.IndexOf('\'', pos + 1);
                    if (end < 0) return null;
                    path.Add(s.Substring(pos + 1, end - pos - 1));
                    pos = end + 1;
                }
                else
                {
                    int start = pos;
                    while (pos < s.Length && (Char.IsLetterOrDigit(s[pos]) || s[pos] == '_' || s[pos] == '-')) pos++;
                    if (pos == start) return null;
                    path.Add(s.Substring(start, pos - start));
                }
                // key may be dotted
                while (pos < s.Length && (s[pos] == ' ' || s[pos] == '\t')) pos++;
                if (pos >= s.Length) return null;
                if (s[pos] != '.') break;
                pos++;
            }
            if (s[pos] != terminator) return null;
            if (terminator == ']')
            {
                // a table header must be the whole line apart from a comment
                int p = pos + 1;
                // One extra ']' is allowed to close an array-table header. Anything after the
                // header except a comment fails it.
                if (p < s.Length && s[p] == ']') p++;
                var tail = s.Substring(p).TrimStart();
                if (tail.Length > 0 && tail[0] != '#') return null;
            }
            return path;
        }

        // ------------------------------------------------------------- editing

        // Refuse files whose rhino block uses a table form the editor would
        // corrupt.
        static bool CheckEditable(List<Line> lines, out string refusal)
        {
            // Keys anywhere under [mcp_servers.rhino...] pass, dotted ones included, because
            // TryApply removes those sections whole.
            refusal = null;
            List<string> path = null;
            foreach (var line in lines)
            {
                if (line.IsHeader)
                {
                    path = line.Path;
                    if (line.IsArrayTable && line.Path.Count > 0 && line.Path[0] == "mcp_servers")
                    {
                        refusal = "mcp_servers is declared as an array of tables";
                        return false;
                    }
                    continue;
                }
                if (line.KeyPath == null) continue;
                var full = new List<string>(path ?? new List<string>());
                full.AddRange(line.KeyPath);
                // For example a root key mcp_servers.rhino.command = ..., or rhino = { ... } under
                // [mcp_servers].
                if (full.Count >= 2 && full[0] == "mcp_servers" && full[1] == ServerName && (path == null || !IsOwnedPath(path)))
                {
                    refusal = "the rhino server is defined with an inline table or dotted keys";
                    return false;
                }
                // A full path of one element only arises for a root key named mcp_servers, such as
                // mcp_servers = { ... }.
                if (full.Count == 1 && full[0] == "mcp_servers")
                {
                    refusal = "mcp_servers is defined as an inline table";
                    return false;
                }
            }
            return true;
        }

        static bool IsGraceKey(Line line)
        {
            // Only a single-segment key matches. Whether it is at the root is left to the caller.
            return line.KeyPath != null && line.KeyPath.Count == 1 && line.KeyPath[0] == StartupGraceKey;
        }

        static bool IsOwnedHeader(Line line)
        {
            return line.IsHeader && !line.IsArrayTable && IsOwnedPath(line.Path);
        }

        static bool IsOwnedPath(List<string> path)
        {
            // Matches [mcp_servers.rhino] and every deeper table. The array-table flag is not
            // checked here, so callers test IsArrayTable themselves where it matters.
            return path != null && path.Count >= 2 && path[0] == "mcp_servers" && path[1] == ServerName;
        }

        static int NextHeaderIndex(List<Line> lines, int from)
        {
            // Returns lines.Count when no header follows, so a section can run to end of file.
            for (int i = from; i < lines.Count; i++)
                if (lines[i].IsHeader) return i;
            return lines.Count;
        }

        // ------------------------------------------------------------ TOML I/O

        internal static string TomlString(string value)
        {
            value = value ?? "";
            bool safe = value.IndexOf('\'') < 0;
            foreach (char c in value)
                if (c < 0x20 || c == 0x7f) safe = false;
            if (safe) return "'" + value + "'";

            var sb = new StringBuilder("\"");
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c == 0x7f) sb.Append("\\u").Append(((int)c).ToString("X4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        static string TomlFloat(double value)
        {
            // Keeps at least one and at most four decimals with a '.' separator: 60 gives 60.0 and
            // 2.5 gives 2.5.
            return value.ToString("0.0###", CultureInfo.InvariantCulture);
        }

        static string ParseString(string value)
        {
            // Reads only a single-line string at the start of the trimmed value and ignores text
            // after its closing quote, such as a comment. Multi-line strings, unterminated strings
            // and bare values give null.
            var text = (value ?? "").Trim();
            if (text.StartsWith("'", StringComparison.Ordinal) && !text.StartsWith("'''", StringComparison.Ordinal))
            {
                int end = text.IndexOf('\'', 1);
                return end > 0 ? text.Substring(1, end - 1) : null;
            }
            if (text.StartsWith("\"", StringComparison.Ordinal) && !text.StartsWith("\"\"\"", StringComparison.Ordinal))
            {
                var sb = new StringBuilder();
                int pos = 1;
                while (pos < text.Length && text[pos] != '"')
                {
                    if (text[pos] == '\\' && pos + 1 < text.Length)
                    {
                        pos++;
                        sb.Append(Unescape(text, ref pos));
                        continue;
                    }
                    sb.Append(text[pos++]);
                }
                return pos < text.Length ? sb.ToString() : null;
            }
            return null;
        }

        static string[] ParseStringArray(string text)
        {
            // Parses the whole text as one array and returns null on any deviation. Elements must
            // be quoted strings; whitespace, newlines, comments and a trailing comma are allowed
            // between them. After ']' only whitespace or a comment may follow. [] gives an empty
            // array, not null.
            var items = new List<string>();
            int i = 0;
            SkipArraySpace(text, ref i);
            if (i >= text.Length || text[i++] != '[') return null;
            while (true)
            {
                SkipArraySpace(text, ref i);
                if (i >= text.Length) return null;
                if (text[i] == ']') { i++; SkipArraySpace(text, ref i); return i == text.Length ? items.ToArray() : null; }
                char q = text[i++];
                if (q != '\'' && q != '"') return null;
                var item = new StringBuilder(); bool closed = false;
                while (i < text.Length)
                {
                    char c = text[i++];
                    if (c == q) { closed = true; break; }
                    // A raw control character inside an element, a newline included, rejects the
                    // array.
                    if (c < 0x20) return null;
                    if (c == '\\' && q == '"')
                    {
                        if (i >= text.Length || "\"\\btnfruU".IndexOf(text[i]) < 0) return null;
                        if (text[i] == 'u' || text[i] == 'U')
                        {
                            int width = text[i] == 'u' ? 4 : 8;
                            uint cp;
                            if (i + 1 + width > text.Length || !UInt32.TryParse(text.Substring(i + 1, width),
                                NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out cp)
                                || cp > 0x10FFFF || (cp >= 0xD800 && cp <= 0xDFFF)) return null;
                        }
                        item.Append(Unescape(text, ref i));
                    }
                    else item.Append(c);
                }
                if (!closed) return null; items.Add(item.ToString()); SkipArraySpace(text, ref i);
                if (i < text.Length && text[i] == ',') { i++; continue; }
                if (i >= text.Length || text[i] != ']') return null;
            }
        }
        static void SkipArraySpace(string text, ref int i)
        {
            // A '#' comment runs up to the next '\n', which the loop then skips as whitespace.
            while (i < text.Length)
            {
                if (Char.IsWhiteSpace(text[i])) { i++; continue; }
                if (text[i] == '#') { while (i < text.Length && text[i] != '\n') i++; continue; }
                break;
            }
        }

        // At the backslash. Unrecognised escapes keep the character itself.
        // Invalid \u surrogate pairs are dropped rather than written through,
        // so decoded output cannot corrupt a later serialisation.
        static string Unescape(string s, ref int i)
        {
            // On entry i is on the character after the backslash, and on exit it is past the
            // escape. \" and \\ fall to the default branch and yield the character itself. If the
            // hex digits do not parse, "" is returned with i just past the letter, so the digits
            // are read as ordinary text next.
            char c = s[i++];
            switch (c)
            {
                case 'n': return "\n";
                case 't': return "\t";
                case 'r': return "\r";
                case 'b': return "\b";
                case 'f': return "\f";
                case 'U':
                case 'u':
                {
                    int n = c == 'u' ? 4 : 8;
                    int value;
                    if (i + n <= s.Length && Int32.TryParse(s.Substring(i, n), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                    {
                        i += n;
                        try { return Char.ConvertFromUtf32(value); }
                        catch { return ""; }
                    }
                    return "";
                }
                default: return c.ToString();
            }
        }

        static string StripComment(string value)
        {
            // Cuts at the first '#' anywhere in the value. It is used only for bool and number
            // values.
            var text = (value ?? "").Trim();
            int hash = text.IndexOf('#');
            return (hash >= 0 ? text.Substring(0, hash) : text).Trim();
        }

        static bool? ParseBool(string value)
        {
            var text = StripComment(value);
            if (text == "true") return true;
            if (text == "false") return false;
            return null;
        }

        static double? ParseNumber(string value)
        {
            double number;
            // Underscores are removed and the number is read with the invariant culture, so
            // "30_000 # ms" gives 30000. A value that does not parse gives null.
            return Double.TryParse(StripComment(value).Replace("_", ""), NumberStyles.Float,
                CultureInfo.InvariantCulture, out number) ? number : (double?)null;
        }
    }
}
