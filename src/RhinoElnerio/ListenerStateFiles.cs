/*
 * Deletes the files that advertise a listener on a port, but only when their stored token matches
 * the caller's. The per-port instance file and the shared active_port and socket_token pair are
 * checked separately, and an error on one still lets the other be checked.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json.Linq;

namespace RhinoElnerio
{
    internal static class ListenerStateFiles
    {
        internal static void RemoveOwned(string root, int port, string token)
        {
            // Without a token, ownership can't be shown, so both sets of files are left in place.
            if (string.IsNullOrEmpty(token)) return;
            try
            {
                var entry = Path.Combine(root, "instances", $"instance_{port}.json");
                if (File.Exists(entry) && (string)JObject.Parse(File.ReadAllText(entry))["token"] == token)
                    File.Delete(entry);
            }
            catch (Exception) { }
            try
            {
                var portFile = Path.Combine(root, "active_port");
                var tokenFile = Path.Combine(root, "socket_token");
                // The pair is deleted only when both files exist, the trimmed port text equals the
                // invariant-culture port, and the trimmed token matches.
                if (File.Exists(portFile) && File.Exists(tokenFile) &&
                    File.ReadAllText(portFile).Trim() == port.ToString(CultureInfo.InvariantCulture) &&
                    File.ReadAllText(tokenFile).Trim() == token)
                {
                    File.Delete(portFile); File.Delete(tokenFile);
                }
            }
            catch (Exception) { }
        }
    }
}
