using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Merges our MCP server entry into Claude Desktop's claude_desktop_config.json,
    /// leaving every other setting the user already has in that file untouched.
    /// The merge works on an in-memory JSON string so it can be
    /// tested without ever needing to touch (or back up) the real config file.
    /// </summary>
    public static class ClaudeDesktopConfigWriter
    {
        public const string ServerName = "rhino";

        public static string GetConfigPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "Claude", "claude_desktop_config.json");
        }

        /// <summary>
        /// Claude Desktop can be installed from the Microsoft Store (MSIX). Its
        /// filesystem is virtualized: it reads %AppData% writes for this file from
        /// %LocalAppData%\Packages\Claude_*\LocalCache\Roaming\Claude\ before it
        /// ever looks at the normal APPDATA path — so a merge into APPDATA is
        /// silently ignored by a Store-installed Claude. Apply writes here too when one exists.
        /// </summary>
        public static List<string> GetVirtualizedConfigPaths()
        {
            List<string> paths = new List<string>();
            try
            {
                string packagesDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
                if (!Directory.Exists(packagesDir)) return paths;
                foreach (string packageDir in Directory.EnumerateDirectories(packagesDir, "Claude_*"))
                {
                    string candidate = Path.Combine(packageDir, "LocalCache", "Roaming", "Claude", "claude_desktop_config.json");
                    if (File.Exists(candidate)) paths.Add(candidate);
                }
            }
            catch { }
            return paths;
        }

        public static JObject BuildServerEntry(string pythonPath, string resourcesDir, string[] launchArguments = null)
        {
            JObject env = new JObject
            {
                ["PYTHONUTF8"] = "1",
                ["PYTHONIOENCODING"] = "utf-8"
            };
            if (!string.IsNullOrWhiteSpace(resourcesDir))
            {
                env["RHINO_ELNERIO_RESOURCES_DIR"] = resourcesDir.Replace("\\", "/");
            }

            return new JObject
            {
                ["command"] = pythonPath.Trim().Trim('"').Replace("\\", "/"),
                ["args"] = new JArray(launchArguments ?? new[] { "-m", "rhino_mcp.server" }),
                ["env"] = env
            };
        }

        /// <summary>
        /// Merges our server into an existing config (or a fresh one when the
        /// file does not exist).  Returns false with a non-null <paramref name="refusal"/>
        /// when the existing file is not plain JSON in the expected shape — the
        /// caller must then leave the file completely untouched rather than
        /// "repair" it into something the user did not ask for.
        /// </summary>
        public static bool TryApply(string existing, string pythonPath, string resourcesDir,
                                    out string updated, out string refusal, string[] launchArguments = null)
        {
            updated = null;
            refusal = null;
            if (string.IsNullOrWhiteSpace(pythonPath))
            {
                refusal = "no Python interpreter path was provided";
                return false;
            }

            JObject root;
            if (string.IsNullOrWhiteSpace(existing))
            {
                root = new JObject();
            }
            else
            {
                try
                {
                    root = JToken.Parse(existing.TrimStart('\uFEFF')) as JObject;
                }
                catch (JsonException ex)
                {
                    refusal = $"it is not valid JSON ({ex.Message})";
                    return false;
                }
                if (root == null)
                {
                    refusal = "its top level is not a JSON object";
                    return false;
                }
            }

            JToken servers = root["mcpServers"];
            if (servers == null || servers.Type == JTokenType.Null)
            {
                servers = new JObject();
                root["mcpServers"] = servers;
            }
            if (!(servers is JObject serversObj))
            {
                refusal = "mcpServers is not a JSON object";
                return false;
            }

            serversObj[ServerName] = BuildServerEntry(pythonPath, resourcesDir, launchArguments);
            updated = JsonHelper.ToJson(root, Formatting.Indented);
            return true;
        }

        /// <summary>
        /// Why the recorded entry differs from what this Elnerio version would
        /// write. The saved python command carries the absolute path of the
        /// interpreter that ran the install — which does not survive a Rhino
        /// install move.
        /// </summary>
        public static List<string> GetStaleReasons(string json, string currentResourcesDir, Func<string, bool> fileExists, string[] expectedArguments = null)
        {
            List<string> reasons = new List<string>();
            JObject entry;
            try
            {
                JObject root = string.IsNullOrWhiteSpace(json) ? null : JToken.Parse(json.TrimStart('\uFEFF')) as JObject;
                entry = (root?["mcpServers"] as JObject)?[ServerName] as JObject;
            }
            catch (JsonException)
            { reasons.Add("config is not valid JSON"); return reasons; }
            if (entry == null) { reasons.Add("not configured"); return reasons; }

            string command = entry["command"]?.Type == JTokenType.String ? (string)entry["command"] : null;
            if (string.IsNullOrWhiteSpace(command)) reasons.Add("no command");
            else if (Path.IsPathRooted(command) && fileExists != null && !fileExists(command)) reasons.Add($"Python not found at {command}");

            string[] actualArguments = (entry["args"] as JArray)?.Select(arg => arg.Type == JTokenType.String ? (string)arg : null).ToArray();
            if (!CodexConfigWriter.SameArguments(actualArguments, expectedArguments ?? new[] { "-m", "rhino_mcp.server" }))
                reasons.Add("unexpected server arguments");

            JObject env = entry["env"] as JObject;
            string EnvValue(string key) => env?[key]?.Type == JTokenType.String ? (string)env[key] : null;
            if (EnvValue("PYTHONUTF8") != "1") reasons.Add("UTF-8 mode not enabled");
            if (!string.IsNullOrWhiteSpace(currentResourcesDir) && !CodexConfigWriter.SamePath(EnvValue("RHINO_ELNERIO_RESOURCES_DIR"), currentResourcesDir))
                reasons.Add("points at a different Elnerio install");
            return reasons;
        }
    }
}
