/*
 * Reads skills.json and techniques.json from a folder under the user's application data and hands
 * out their raw text. EnsureFetched reads them once and must run first, as the getters give null
 * until then; one lock guards the flag and both texts.
 */
using System;
using System.IO;

namespace RhinoElnerio.AI
{
    /// <summary>
    /// Skills and techniques published after a release, kept in
    /// {ApplicationData}/RhinoElnerio/remote/ (skills.json, techniques.json) and merged over the bundled ones.
    /// </summary>
    public static class RemoteSkillSync
    {
        private static readonly string CacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoElnerio", "remote");

        private static readonly object _lock = new object();
        private static bool _fetched;
        private static string _skillsJson;
        private static string _techniquesJson;

        /// <summary>Reads the cache once per session.</summary>
        public static void EnsureFetched()
        {
            lock (_lock)
            {
                if (_fetched) return;
                // Set even when no file exists, so a cache written later is not read again in this
                // process.
                _fetched = true;
                _skillsJson = ReadCache("skills.json");
                _techniquesJson = ReadCache("techniques.json");
            }
        }

        public static string GetCachedSkillsJson() { lock (_lock) return _skillsJson; }

        public static string GetCachedTechniquesJson() { lock (_lock) return _techniquesJson; }

        private static string ReadCache(string name)
        {
            try
            {
                var path = Path.Combine(CacheDir, name);
                // A missing file, or any read error caught below, gives null.
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch { return null; }
        }
    }
}
