/*
 * One instance serves one batch: the HashSet records destinations already cleared, so repeated
 * links to a destination are added instead of wiping earlier ones.
 */
using System;
using System.Collections.Generic;

namespace RhinoElnerio;

/// <summary>
/// Applies the replace flag at most once per destination, so later links to
/// the same destination are added alongside; on failure the previous sources
/// are restored.
/// </summary>
internal sealed class WireBatchReplacement<T>
{
    private readonly bool _replace;
    private readonly HashSet<Guid> _replaced = new();

    internal WireBatchReplacement(bool replace) => _replace = replace;

    internal bool Connect(
        Guid destination,
        T source,
        Func<T[]> sources,
        Action clear,
        Action<T> add)
    {
        var before = sources();
        // Example with replace on: the first link to D clears D and adds S1; a second link to D
        // skips the clear and adds S2 next to S1.
        bool replace = _replace && !_replaced.Contains(destination);
        // Without a clear, a source already present is left alone and false reports that nothing
        // changed.
        if (!replace && Array.IndexOf(before, source) >= 0)
            return false;

        try
        {
            if (replace)
                clear();
            add(source);
            // Recorded only after the add succeeds, so a failed first attempt still clears on a
            // retry.
            if (replace)
                _replaced.Add(destination);
            return true;
        }
        catch (Exception ex)
        {
            try
            {
                // Rebuilds the inputs from the snapshot taken before any change.
                clear();
                foreach (T item in before)
                    add(item);
            }
            catch (Exception restore)
            {
                throw new AggregateException(
                    "Wire edit failed and the previous sources could not be fully restored. " +
                    "Inspect this input before retrying.",
                    ex,
                    restore);
            }
            // A successful restore rethrows the original error with its stack intact.
            throw;
        }
    }
}
