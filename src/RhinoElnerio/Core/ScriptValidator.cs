/*
 * Checks script text before it runs and returns a ScriptValidationResult for the first problem
 * found, or the shared Valid result. Python gets three passes in order: the root of each imported
 * module must be in the allowed set, no blocked Python or .NET pattern may appear, and each short
 * name it uses, such as rs., needs its matching import. C# gets only the .NET pattern pass. Every
 * check is a regular-expression match on the text, and the first failure decides the category and
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RhinoElnerio
{
    /// <summary>Outcome of a script preflight check.</summary>
    public sealed class ScriptValidationResult
    {
        public bool IsValid { get; }
        public string Message { get; }
        /// <summary>null when valid; "sandbox_violation", "missing_import" or "invalid".</summary>
        public string Category { get; }

        private ScriptValidationResult(bool isValid, string message, string category)
        {
            IsValid = isValid;
            Message = message;
            Category = category;
        }

        /// <summary>
        /// One shared instance serves every success: IsValid is true, and Message and Category are
        /// null.
        /// </summary>
        internal static readonly ScriptValidationResult Valid = new ScriptValidationResult(true, null, null);

        /// <summary>
        /// Each failure gets a new result with IsValid false; the category comes first here, the
        /// reverse of the constructor's order.
        /// </summary>
        internal static ScriptValidationResult Fail(string category, string message)
            => new ScriptValidationResult(false, message, category);
    }

    /// <summary>
    /// Static preflight for AI-written scripts: rejects file, network and process
    /// access and imports outside the allowed list before anything runs.
    /// The rules are the ones the execute_python / execute_csharp tool descriptions promise.
    /// </summary>
    public static class ScriptValidator
    {
        /// <summary>
        /// Only a module's first dotted segment is looked up, with the default case-sensitive
        /// comparer, so Rhino.Geometry passes through Rhino while os.path fails on os.
        /// </summary>
        private static readonly HashSet<string> AllowedPythonModules = new HashSet<string>
        {
            "rhinoscriptsyntax", "scriptcontext", "Rhino", "System", "Grasshopper", "GhPython", "clr",
            "math", "random", "collections", "itertools", "functools", "operator", "copy", "json", "re",
            "time", "datetime", "traceback", "zlib",
        };

        // Python calls and attributes that reach files, code evaluation, processes or the network.
        private static readonly (Regex Pattern, string Name)[] PythonBlocked =
        {
            (new Regex(@"(?<![\w.])(?:open|file)\s*\("), "open()/file()"),
            (new Regex(@"(?<![\w.])exec(?:file)?\b"), "exec/execfile"),
            (new Regex(@"(?<![\w.])eval\s*\("), "eval()"),
            (new Regex(@"(?<![\w.])__import__\s*\("), "__import__()"),
            (new Regex(@"\bsubprocess\b"), "subprocess"),
            (new Regex(@"\bos\.(system|popen|remove)\b"), "os.system/popen/remove"),
            (new Regex(@"\bsocket\b"), "socket"),
            (new Regex(@"\burllib\d?\b"), "urllib"),
            (new Regex(@"\bctypes\b"), "ctypes"),
            (new Regex(@"\bfrom\s+System\s+import\s*(?:\([^)]*|[^;\n]*)\b(?:IO|Net)\b"), "System.IO/System.Net"),
        };

        // .NET members that reach files, the network, processes or load code; shared by both languages
        // because IronPython can reach them through System.
        private static readonly (Regex Pattern, string Name)[] DotNetBlocked =
        {
            (new Regex(@"\bSystem\s*\.\s*IO\b"), "System.IO"),
            (new Regex(@"\bSystem\s*\.\s*Net\b"), "System.Net"),
            (new Regex(@"\bHttpClient\b"), "HttpClient"),
            (new Regex(@"\bWebClient\b"), "WebClient"),
            (new Regex(@"\bSocket\b"), "Socket"),
            (new Regex(@"\bProcess\b"), "Process"),
            (new Regex(@"\bDllImport\b"), "DllImport"),
            (new Regex(@"\bReflection\b"), "Reflection"),
            (new Regex(@"\bActivator\b"), "Activator"),
            (new Regex(@"\bAssembly\s*\.\s*Load"), "Assembly.Load"),
            (new Regex(@"\busing\s+\w+\s*=\s*(?:global\s*::\s*)?System\s*;"), "System alias"),
            (new Regex(@"\bGetType\s*\(\s*[^\s)]"), "GetType(name)"),
            (new Regex(@"\b(?:GetMethods?|GetConstructors?|InvokeMember)\b"), "GetMethod/InvokeMember"),
        };

        // Names the Python tool description says must be imported explicitly (nothing is preloaded).
        private static readonly (Regex Use, Regex Import, string Statement)[] PythonRequiredImports =
        {
            (new Regex(@"(?<![\w.])rs\s*\."), new Regex(@"^\s*import\s[^\n]*\brhinoscriptsyntax\s+as\s+rs\b", RegexOptions.Multiline), "import rhinoscriptsyntax as rs"),
            (new Regex(@"(?<![\w.])sc\s*\."), new Regex(@"^\s*import\s[^\n]*\bscriptcontext\s+as\s+sc\b", RegexOptions.Multiline), "import scriptcontext as sc"),
            (new Regex(@"(?<![\w.])Rhino\s*\."), new Regex(@"^\s*import\s[^\n]*\bRhino\b", RegexOptions.Multiline), "import Rhino"),
            (new Regex(@"(?<![\w.])System\s*\."), new Regex(@"^\s*import\s[^\n]*\bSystem\b", RegexOptions.Multiline), "import System"),
            (new Regex(@"(?<![\w.])Grasshopper\s*\."), new Regex(@"^\s*import\s[^\n]*\bGrasshopper\b", RegexOptions.Multiline), "import Grasshopper"),
        };

        /// <summary>
        /// An import counts at a line start or after ';' or ':', so "x = 1; import os" and "if a:
        /// import os" are also caught. The mods group holds a comma list with optional aliases, and
        /// the from group holds the module a from-import reads.
        /// </summary>
        private static readonly Regex PythonImport = new Regex(
            @"(?:^|[;:])\s*(?:import\s+(?<mods>[\w.]+(?:\s+as\s+\w+)?(?:\s*,\s*[\w.]+(?:\s+as\s+\w+)?)*)|from\s+(?<from>[\w.]+)\s+import\b)",
            RegexOptions.Multiline);

        /// <summary>Validate an IronPython script for execute_python / generate_script.</summary>
        public static ScriptValidationResult Validate(string code)
        {
            // Null, empty or whitespace-only code fails as invalid before any pattern runs.
            if (string.IsNullOrWhiteSpace(code))
                return ScriptValidationResult.Fail("invalid", "Script code is empty.");
            // Lines that are whole comments are blanked first, so an import or blocked word inside
            // one does not fail the script.
            var source = StripPythonComments(code);

            foreach (Match m in PythonImport.Matches(source))
            {
                // For example, "import math, Rhino.Geometry as rg" splits into "math" and
                // "Rhino.Geometry as rg", and keeping the first space-separated word drops the
                // alias.
                var modules = m.Groups["from"].Success
                    ? new[] { m.Groups["from"].Value }
                    : m.Groups["mods"].Value.Split(',').Select(s => s.Trim().Split(' ')[0]);
                foreach (var module in modules)
                {
                    var root = module.Split('.')[0];
                    if (!AllowedPythonModules.Contains(root))
                        return ScriptValidationResult.Fail("sandbox_violation",
                            $"Disallowed import '{module}'. Allowed imports: {string.Join(", ", AllowedPythonModules)}.");
                }
            }

            // Python is also checked against the .NET list, because IronPython reaches those types
            // through System. The Python list runs first, so its names win when both lists match.
            foreach (var (pattern, name) in PythonBlocked.Concat(DotNetBlocked))
                if (pattern.IsMatch(source))
                    return ScriptValidationResult.Fail("sandbox_violation",
                        $"Disallowed operation '{name}': scripts have no file, network or process access. " +
                        "Use export_file/import_file/save_document_as for file I/O.");

            // Import statements are removed before looking for uses, so "import Rhino.Geometry"
            // does not count as a use of Rhino. The import check still reads the full source. For
            // example, code calling rs.AddPoint with no "import rhinoscriptsyntax as rs" line
            // fails as missing_import.
            var body = PythonImport.Replace(source, "");
            foreach (var (use, import, statement) in PythonRequiredImports)
                if (use.IsMatch(body) && !import.IsMatch(source))
                    return ScriptValidationResult.Fail("missing_import",
                        $"Missing required import: add '{statement}' at the top of the script.");

            return ScriptValidationResult.Valid;
        }

        /// <summary>Validate a C# script for execute_csharp.</summary>
        public static ScriptValidationResult ValidateCSharp(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return ScriptValidationResult.Fail("invalid", "Script code is empty.");

            // This runs on the raw code with no comment stripping, so a blocked name inside a C#
            // comment or string literal also fails.
            foreach (var (pattern, name) in DotNetBlocked)
                if (pattern.IsMatch(code))
                    return ScriptValidationResult.Fail("sandbox_violation",
                        $"Disallowed operation '{name}': scripts have no file, network or process access. " +
                        "Use export_file/import_file/save_document_as for file I/O.");

            return ScriptValidationResult.Valid;
        }

        private static string StripPythonComments(string code)
        {
            // CRLF becomes LF before splitting, so no line keeps a trailing '\r'. Only lines whose
            // first non-space character is '#' are blanked; a '#' after code leaves the whole line
            // in place.
            var lines = code.Replace("\r\n", "\n").Split('\n');
            return string.Join("\n", lines.Select(l => l.TrimStart().StartsWith("#") ? "" : l));
        }
    }
}
