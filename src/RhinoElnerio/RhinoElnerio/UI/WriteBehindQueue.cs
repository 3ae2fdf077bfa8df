/*
 * Runs write actions one at a time, in the order they are enqueued, on one background thread so
 * callers don't wait on each save. Enqueue adds actions to a bounded buffer that the worker loop
 * drains. After Dispose, Enqueue runs the action on the caller's thread instead. Dispose stops new
 * additions, then waits briefly for queued writes to finish.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace RhinoElnerio.UI
{
    internal sealed class WriteBehindQueue : IDisposable
    {
        /// <summary>
        /// Holds at most 32 pending actions; Add blocks the caller while the buffer is full.
        /// </summary>
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>(32);
        private readonly Thread _worker;
        private readonly object _gate = new object();
        private volatile bool _disposed;

        public WriteBehindQueue()
        {
            _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "ElnerioWriteBehind" };
            _worker.Start();
        }

        public void Enqueue(Action writeAction)
        {
            // The lock orders this check against Dispose setting the flag, so nothing is added
            // after adding is completed.
            lock (_gate)
            {
                if (_disposed)
                {
                    try { writeAction(); }
                    catch (Exception) { }
                    return;
                }
                try
                {
                    _queue.Add(writeAction);
                }
                catch (InvalidOperationException)
                {
                    // Raced with Dispose: write synchronously rather than lose the save
                    try { writeAction(); }
                    catch (Exception) { }
                }
            }
        }

        private void WorkerLoop()
        {
            try
            {
                // The loop ends only once CompleteAdding has been called and every queued action
                // has run.
                foreach (var action in _queue.GetConsumingEnumerable())
                {
                    // A failing action is dropped so the writes after it still run.
                    try { action(); }
                    catch (Exception) { }
                }
            }
            catch (OperationCanceledException) { }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
            }
            _queue.CompleteAdding();
            // Waits up to five seconds for the worker to run the writes still queued.
            _worker.Join(5000);
            try { _queue.Dispose(); } catch { }
        }
    }
}
