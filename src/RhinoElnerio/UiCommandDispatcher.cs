/*
 * Queues a function through the given enqueue action and waits until it finishes or the deadline
 * task completes first. On timeout it returns timedOut(queued) instead of the function's result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace RhinoElnerio;

internal static class UiCommandDispatcher
{
    internal static async Task<string> RunAsync(
        Action<Action> enqueue,
        Func<string> execute,
        Task deadline,
        Func<bool, string> timedOut)
    {
        // 0 means not started, 1 means started, 2 means abandoned after the deadline; the
        // compare-exchange lets only one side win.
        int state = 0;
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        enqueue(() =>
        {
            if (Interlocked.CompareExchange(ref state, 1, 0) != 0)
                return;
            try { completion.TrySetResult(execute()); }
            catch (Exception ex) { completion.TrySetException(ex); }
        });

        await Task.WhenAny(completion.Task, deadline).ConfigureAwait(false);
        if (completion.Task.IsCompleted)
            return await completion.Task.ConfigureAwait(false);

        // True means the work never started and will now be skipped; false means it is already
        // running.
        bool queued = Interlocked.CompareExchange(ref state, 2, 0) == 0;
        // Observes a later exception from abandoned work so it does not surface as an unobserved
        // task exception.
        _ = completion.Task.ContinueWith(t => _ = t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return timedOut(queued);
    }
}
