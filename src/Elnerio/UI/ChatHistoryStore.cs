/*
 * Persists each chat conversation as one indented JSON file in a chats folder under the user's
 * application data directory. Save picks or validates an id, derives a title and creation time,
 * and writes through a temp-then-replace step. ListChats, LoadChat and DeleteChat read or remove
 * those same files. Every caller-supplied id passes through TryNormalizeChatId and then
 * BuildSafeChatPath, which keeps file names inside that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio.UI
{
    public static class ChatHistoryStore
    {
        /// <summary>
        /// Resolved once; EnsureDir creates it on demand before reads and writes, though DeleteChat
        /// does not call it.
        /// </summary>
        private static readonly string ChatsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RhinoElnerio", "chats");

        private static void EnsureDir()
        {
            if (!Directory.Exists(ChatsDir))
                Directory.CreateDirectory(ChatsDir);
        }

        /// <summary>
        /// Accepts only trimmed ids of 1 to 80 letters, digits, underscores or hyphens; for example
        /// " chat-1 " becomes "chat-1", while "a/b" or ".." fails and leaves normalized null.
        /// </summary>
        private static bool TryNormalizeChatId(string id, out string normalized)
        {
            normalized = null;
            if (string.IsNullOrWhiteSpace(id)) return false;
            var trimmed = id.Trim();
            if (trimmed.Length > 80) return false;
            foreach (var c in trimmed)
            {
                if (!(char.IsLetterOrDigit(c) || c == '_' || c == '-'))
                    return false;
            }
            normalized = trimmed;
            return true;
        }

        private static string BuildSafeChatPath(string chatId)
        {
            var baseDir = Path.GetFullPath(ChatsDir);
            var combined = Path.GetFullPath(Path.Combine(baseDir, chatId + ".json"));
            // A trailing separator is added so a sibling folder whose name merely starts with the
            // same text, such as chatsOld, does not pass the prefix check.
            var normalizedBase = baseDir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                ? baseDir
                : baseDir + Path.DirectorySeparatorChar;
            if (!combined.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Resolved chat path escapes chat history directory.");
            return combined;
        }

        private static void AtomicWrite(string path, string content)
        {
            var dir = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(dir))
                throw new ArgumentException("Target path must include a directory.", nameof(path));
            Directory.CreateDirectory(dir);

            // The temp file sits beside the target with a unique suffix, so concurrent saves do
            // not share it, and the target changes only after the full content is written.
            var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tempPath, content);
            if (File.Exists(path))
            {
                // File.Replace needs an existing destination, hence the split with File.Move; no
                // backup copy is kept.
                File.Replace(tempPath, path, null);
                return;
            }

            File.Move(tempPath, path);
        }

        private static string GenerateNewChatId()
        {
            // Ids have one-second resolution; another save in the same second gets _1, then _2,
            // and so on until no file matches.
            var baseId = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var candidate = baseId;
            var suffix = 1;
            while (File.Exists(BuildSafeChatPath(candidate)))
            {
                candidate = baseId + "_" + suffix.ToString();
                suffix++;
            }
            return candidate;
        }

        public static string Save(List<ChatMessage> messages, string existingId = null)
        {
            // An empty or null list writes nothing and returns null instead of an id.
            if (messages == null || messages.Count == 0) return null;
            EnsureDir();

            string id;
            if (string.IsNullOrWhiteSpace(existingId))
            {
                id = GenerateNewChatId();
            }
            else if (!TryNormalizeChatId(existingId, out id))
            {
                throw new ArgumentException("Chat id contains invalid characters.");
            }

            // Title from first user message
            var title = "Untitled chat";
            foreach (var m in messages)
            {
                if (m.Role == "user" && !string.IsNullOrEmpty(m.Text))
                {
                    // Titles keep at most 60 characters; a 75-character message becomes its first
                    // 60 plus three dots.
                    title = m.Text.Length > 60 ? m.Text.Substring(0, 60) + "..." : m.Text;
                    break;
                }
            }

            var created = DateTime.Now.ToString("o");
            var path = BuildSafeChatPath(id);
            // On resave the original creation time is kept if the old file parses; an unreadable
            // file is overwritten with a fresh timestamp.
            if (File.Exists(path))
            {
                try
                {
                    var existing = JObject.Parse(File.ReadAllText(path));
                    created = existing["created"]?.ToString() ?? created;
                }
                catch { }
            }

            var json = new JObject
            {
                ["id"] = id,
                ["title"] = title,
                ["created"] = created,
                ["messages"] = JArray.FromObject(messages)
            };

            AtomicWrite(path, JsonHelper.ToJson(json, Formatting.Indented));
            return id;
        }

        public static JArray ListChats()
        {
            EnsureDir();
            var arr = new JArray();
            var files = Directory.GetFiles(ChatsDir, "*.json");
            // Ordered by file name, descending, which puts generated timestamp ids latest first.
            Array.Sort(files);
            Array.Reverse(files); // newest first
            foreach (var file in files)
            {
                // Files that cannot be read or parsed are skipped rather than failing the whole
                // list.
                try
                {
                    var json = JObject.Parse(File.ReadAllText(file));
                    arr.Add(new JObject
                    {
                        ["id"] = json["id"],
                        ["title"] = json["title"],
                        ["created"] = json["created"]
                    });
                }
                catch { }
            }
            return arr;
        }

        public static JObject LoadChat(string id)
        {
            EnsureDir();
            // Returns null for an invalid id, a missing file or content that is not valid JSON.
            if (!TryNormalizeChatId(id, out var normalizedId)) return null;
            var path = BuildSafeChatPath(normalizedId);
            if (!File.Exists(path)) return null;
            try
            {
                return JObject.Parse(File.ReadAllText(path));
            }
            catch { return null; }
        }

        public static void DeleteChat(string id)
        {
            // Invalid ids and absent files are ignored without error.
            if (!TryNormalizeChatId(id, out var normalizedId)) return;
            var path = BuildSafeChatPath(normalizedId);
            if (File.Exists(path))
                File.Delete(path);
        }
    }
}
