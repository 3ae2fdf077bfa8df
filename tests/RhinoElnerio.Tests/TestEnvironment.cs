using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler honours ModuleInitializer by full name, so this declaration enables it where
    /// the runtime library lacks the attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace RhinoElnerio.Tests
{
    /// <summary>Points ApplicationData (and the user profile's config) at a fresh folder before any test runs.</summary>
    internal static class TestEnvironment
    {
        internal static string Root { get; private set; }

        /// <summary>
        /// Runs once when the assembly loads, before any test touches ApplicationData.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            // Eight hex digits of a new Guid keep concurrent runs in separate folders.
            Root = Path.Combine(Path.GetTempPath(), "elnerio-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Root);
            // On non-Windows .NET, SpecialFolder.ApplicationData follows XDG_CONFIG_HOME, so
            // AppDataDir lands under Root/config.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("CODEX_HOME", Path.Combine(Root, "codex"));
        }

        /// <summary>Points the plug-in's telemetry at this address as a user does (RHINO_ELNERIO_TELEMETRY_URL and _KEY,
        /// also for Rhino.exe started meanwhile); null leaves it at the build's placeholder again.</summary>
        internal static void PointTelemetryAt(string url)
        {
            Environment.SetEnvironmentVariable("RHINO_ELNERIO_TELEMETRY_URL", url);
            // The key is set only together with a URL; null clears both.
            Environment.SetEnvironmentVariable("RHINO_ELNERIO_TELEMETRY_KEY", url == null ? null : "test-key");
        }

        internal static string AppDataDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RhinoElnerio");

        /// <summary>
        /// Lazy prepares the runtime once even under concurrent first use. A failure in Prepare is
        /// cached and rethrown on every later access.
        /// </summary>
        private static readonly Lazy<string> s_runtime = new Lazy<string>(() =>
        {
            string wheel = RhinoElnerio.UI.SettingsDialog.TryGetBundledWheel();
            RhinoElnerio.AI.DesktopRuntimeSetup.Prepare(RhinoElnerio.AI.AgentCliClient.FindPython(), RhinoElnerio.UI.SettingsDialog.GetPluginResourcesDir(),
                wheel, typeof(RhinoElnerio.UI.SettingsDialog).Assembly.GetName().Version.ToString(3));
            return RhinoElnerio.AI.DesktopRuntimeSetup.GetLaunchSpec(wheel).Python;
        });

        /// <summary>The Desktop runtime's Python, the runtime prepared once per test run under this folder.</summary>
        internal static string DesktopRuntimePython => s_runtime.Value;
    }
}
