// Stand-in for RhinoCommon's Rhino.PlugIns: only the members Rhino Elnerio calls, plus the host's load hooks.
using System;

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }

    public enum LoadReturnCode { ErrorNoDialog = -1, ErrorShowDialog = 0, Success = 1 }

    public abstract class PlugIn
    {
        /// <summary>The plug-in the host loaded, if any.</summary>
        public static PlugIn LoadedPlugIn { get; private set; }

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        public string Name => GetType().Assembly.GetName().Name;

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }

        /// <summary>Host side: runs OnLoad. On anything but Success the plug-in does not count as loaded.</summary>
        public LoadReturnCode HostLoad(out string errorMessage)
        {
            errorMessage = null;
            var code = OnLoad(ref errorMessage);
            if (code == LoadReturnCode.Success) LoadedPlugIn = this;
            return code;
        }

        /// <summary>Host side: runs OnShutdown once for a loaded plug-in.</summary>
        public void HostShutdown()
        {
            if (LoadedPlugIn != this) return;
            LoadedPlugIn = null;
            OnShutdown();
        }
    }
}
