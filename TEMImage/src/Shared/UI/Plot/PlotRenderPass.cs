using System;

namespace TEMImage.Shared.UI.Plot;

/// <summary>
/// Marks the synchronous duration of OxyPlot's render pass on the current thread, so code running
/// while a pass is in progress can detect it through <see cref="IsActive"/>.
/// </summary>
internal static class PlotRenderPass
{
    /// <summary>
    /// ThreadStatic gives each thread its own depth, so a pass on one thread is never reported on
    /// another.
    /// </summary>
    [ThreadStatic]
    private static int _depth;

    internal static bool IsActive => _depth > 0;

    internal static Scope Enter()
    {
        _depth++;
        // The returned scope carries no state; its Dispose decrements the shared counter, so it
        // must be disposed exactly once.
        return default;
    }

    internal readonly struct Scope : IDisposable
    {
        public void Dispose() => _depth--;
    }
}
