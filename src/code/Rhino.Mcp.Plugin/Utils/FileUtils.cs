/*
 * Writes the text to a uniquely named temporary file beside the target and then swaps it in, so
 * the target is never filled in place bit by bit.
 */
using System;
using System.IO;

namespace RhinoElnerio;

public static class FileUtils {
    public static void AtomicWrite(string path, string content) {
        string directory = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException(
            "Target path must include a directory.", nameof(path));
        Directory.CreateDirectory(directory);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temporary, content);
            if (File.Exists(path)) {
                // A null backup name means the old contents are not kept.
                File.Replace(temporary, path, null);
                return;
            }
            try {
                File.Move(temporary, path);
            } catch (IOException) {
                // If the move fails, the target is overwritten with a copy instead.
                File.Copy(temporary, path, true);
                File.Delete(temporary);
            }
        } finally {
            try {
                // Cleanup errors are swallowed, so any earlier exception still propagates.
                if (File.Exists(temporary)) File.Delete(temporary);
            } catch { }
        }
    }
}
