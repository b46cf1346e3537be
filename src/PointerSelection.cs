using System.Diagnostics;

namespace TViewAlertsCopier;

internal static class PointerSelection
{
    /// <summary>
    /// Counts 5, 4, 3, 2, 1 a second apart and then takes wherever the pointer rests, with the
    /// top-level window under it. It only reads the pointer: nothing is clicked or typed. The
    /// awaits keep the caller's context, so tick runs where the caller runs (the UI thread).
    /// </summary>
    internal static async Task<MouseClick> AfterCountdownAsync(Action<int> tick, CancellationToken token = default)
    {
        var clock = Stopwatch.StartNew();
        for (int seconds = 5, step = 1; seconds >= 1; seconds--, step++)
        {
            token.ThrowIfCancellationRequested();
            tick(seconds);
            // Waits by the stopwatch, because a timer may end a few milliseconds early and the
            // countdown must last its full five seconds.
            var due = TimeSpan.FromSeconds(step);
            for (var left = due - clock.Elapsed; left > TimeSpan.Zero; left = due - clock.Elapsed)
                await Task.Delay(left + TimeSpan.FromMilliseconds(1), token);
        }
        token.ThrowIfCancellationRequested();
        if (!Native.GetCursorPos(out var point))
            throw new InvalidOperationException("The pointer position could not be read.");
        var window = Native.GetAncestor(Native.WindowFromPoint(point), Native.GetAncestorRoot);
        if (window == 0)
            throw new InvalidOperationException("No window is under the pointer.");
        return MouseClick.Capture(window, point);
    }
}
