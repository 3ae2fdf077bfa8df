// Stand-in for RhinoCommon (Rhino.Runtime.PythonScript): runs the script with the machine's python3 and hands its
// output to Output. Only the members Rhino Elnerio calls.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Rhino.Runtime
{
    public class PythonScript
    {
        private PythonScript() { }
        public static PythonScript Create() => new PythonScript();
        public Action<string> Output { get; set; }

        /// <summary>Runs the script in a python3 process; true when it exits with code 0.</summary>
        public bool ExecuteScript(string script)
        {
            var file = Path.Combine(Path.GetTempPath(), "rhino_elnerio_" + Guid.NewGuid().ToString("N") + ".py");
            try
            {
                File.WriteAllText(file, script, new UTF8Encoding(false));
                var psi = new ProcessStartInfo("python3", "\"" + file + "\"")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
                };
                using (var p = Process.Start(psi))
                {
                    var err = p.StandardError.ReadToEndAsync();
                    var text = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    if (text.Length > 0) Output?.Invoke(text);
                    if (err.Result.Length > 0) Output?.Invoke(err.Result);
                    return p.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                Output?.Invoke(ex.Message + "\n");
                return false;
            }
            finally
            {
                try { File.Delete(file); } catch { }
            }
        }
    }
}
