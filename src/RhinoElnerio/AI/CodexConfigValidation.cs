/*
 * Turns the result of running Codex to report its Rhino server configuration into one status and a
 * user-facing message. Evaluate takes the Codex path, timeout flag, exit code and printed JSON,
 * and compares them against the expected launch entry. Checks run in a fixed order and stop at the
 * first problem. A missing path, a timeout or unreadable output gives Unavailable, while a nonzero
 * exit or any mismatch gives Failed. Passed confirms the configuration only, not a working
 * connection.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace RhinoElnerio.AI
{
    /// <summary>Interprets Codex's MCP server listing.</summary>
    internal sealed class CodexConfigValidation
    {
        internal CodexValidationStatus Status { get; private set; }
        internal string CodexPath { get; private set; }
        internal string Detail { get; private set; }
        /// <summary>
        /// When Status is Unavailable, both Failed and Passed are false.
        /// </summary>
        internal bool Failed { get { return Status == CodexValidationStatus.Failed; } }
        internal bool Passed { get { return Status == CodexValidationStatus.Passed; } }

        private static CodexConfigValidation Result(
            CodexValidationStatus status, string path, string detail)
        {
            return new CodexConfigValidation { Status = status, CodexPath = path, Detail = detail };
        }

        internal static CodexConfigValidation Unavailable(string path, string detail)
        {
            return Result(CodexValidationStatus.Unavailable, path, detail);
        }

        /// <summary>
        /// The Unavailable checks come before the exit-code check, so a run that timed out reports
        /// Unavailable even if its exit code is nonzero.
        /// </summary>
        internal static CodexConfigValidation Evaluate(
            string path, bool timedOut, int exitCode, string stdout,
            CodexConfigWriter.RhinoEntry expected)
        {
            if (string.IsNullOrEmpty(path))
                return Unavailable(null, "Codex was not found, so its configuration could not be verified.");
            if (timedOut)
                return Unavailable(path, "Codex configuration verification timed out.");
            if (exitCode != 0)
                return Result(
                    CodexValidationStatus.Failed,
                    path,
                    "Codex could not load the configuration (exit code " + exitCode + ").");

            JObject root;
            // Null output becomes an empty string, which fails to parse. JSON that is not an
            // object, such as an array, also throws here, so both give Unavailable.
            try { root = JObject.Parse(stdout ?? ""); }
            catch
            {
                return Unavailable(path, "Codex returned an unreadable verification response.");
            }

            var transport = root["transport"] as JObject;
            var args = transport?["args"] as JArray;
            var env = transport?["env"] as JObject;
            // A null expected entry counts as a mismatch instead of throwing.
            if (expected == null
                || transport == null
                || transport["command"]?.Type != JTokenType.String
                || !CodexConfigWriter.SamePath((string)transport["command"], expected.Command))
                return Result(
                    CodexValidationStatus.Failed,
                    path,
                    "Codex reports a different launch command.");
            // A single non-string argument, such as a number, fails this check before the values
            // are converted to strings.
            if (args == null
                || args.Any(a => a.Type != JTokenType.String)
                || expected.Arguments == null
                || !CodexConfigWriter.SameArguments(args.Values<string>().ToArray(), expected.Arguments))
                return Result(
                    CodexValidationStatus.Failed,
                    path,
                    "Codex reports missing or different Rhino launch arguments.");
            // The resources directory is checked only when the expected entry has one; otherwise
            // any value, or none, passes.
            if (!string.IsNullOrWhiteSpace(expected.ResourcesDir)
                && (env == null
                    || env["RHINO_ELNERIO_RESOURCES_DIR"]?.Type != JTokenType.String
                    || !CodexConfigWriter.SamePath(
                        (string)env["RHINO_ELNERIO_RESOURCES_DIR"], expected.ResourcesDir)))
                return Result(
                    CodexValidationStatus.Failed,
                    path,
                    "Codex reports a different Elnerio resources directory.");
            // Both values must be JSON strings, so a numeric 1 for PYTHONUTF8 fails even though it
            // reads the same.
            if (env == null
                || env["PYTHONIOENCODING"]?.Type != JTokenType.String
                || (string)env["PYTHONIOENCODING"] != "utf-8"
                || env["PYTHONUTF8"]?.Type != JTokenType.String
                || (string)env["PYTHONUTF8"] != "1")
                return Result(
                    CodexValidationStatus.Failed,
                    path,
                    "Codex is missing the Rhino UTF-8 environment settings.");

            var enabled = root["enabled"];
            // A missing or non-boolean enabled value counts as enabled; only an explicit false
            // fails.
            if (enabled?.Type == JTokenType.Boolean && !root["enabled"].Value<bool>())
                return Result(CodexValidationStatus.Failed, path, "The Rhino server is disabled in Codex.");

            return Result(
                CodexValidationStatus.Passed,
                path,
                "Codex configuration validated. The Rhino connection has not yet been tested.");
        }
    }

    /// <summary>
    /// Unavailable is the first member and so the enum's default value.
    /// </summary>
    internal enum CodexValidationStatus { Unavailable, Failed, Passed }
}
