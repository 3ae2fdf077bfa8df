// Stand-in for RhinoCommon (Rhino's .NET SDK): only the members Rhino Elnerio calls.
// RhinoApp: the command-line output and the UI thread's work queue, which the host (stubs/Rhino) pumps.
using System;
using System.Collections.Concurrent;

namespace Rhino
{
    public static partial class RhinoApp
    {
        private static readonly ConcurrentQueue<Action> _uiQueue = new ConcurrentQueue<Action>();

        /// <summary>
        /// Always 7.30 in this stub; RhinoCommon reports the version of the Rhino that is running.
        /// </summary>
        public static Version Version => new Version(7, 30, 0, 0);

        public static event EventHandler Idle;

        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void WriteLine(string format, params object[] args) => Console.WriteLine(format, args);
        public static void Write(string message) => Console.Write(message);

        /// <summary>Queues work for the UI thread; the host runs it on its loop.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args) =>
            _uiQueue.Enqueue(() => method.DynamicInvoke(args));

        /// <summary>Host side: runs every queued UI work item; returns how many ran.</summary>
        public static int RunPendingUiWork()
        {
            int n = 0;
            while (_uiQueue.TryDequeue(out var work))
            {
                n++;
                try { work(); }
                catch (Exception ex) { Console.WriteLine("[Rhino] UI work failed: " + (ex.InnerException ?? ex).Message); }
            }
            return n;
        }

        /// <summary>Host side: raises Idle once.</summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}
