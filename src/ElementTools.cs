using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace TViewAlertsCopier;

internal static class ElementTools
{
    /// <summary>
    /// Climbs to the nearest element with a native handle and compares its top-level window, so an
    /// element of another window or of a popup owned by another process never passes.
    /// </summary>
    internal static bool BelongsToWindow(AutomationElement element, nint window)
    {
        var walker = TreeWalker.RawViewWalker;
        for (var current = element; current is not null; current = walker.GetParent(current))
        {
            var handle = (nint)current.Current.NativeWindowHandle;
            if (handle != 0)
                return Native.GetAncestor(handle, Native.GetAncestorRoot) == window;
        }
        return false;
    }
}

internal static class PageElements
{
    /// <summary>
    /// Failures of a UI Automation provider, and InvalidOperationException for a page that changed
    /// under the reader, are recoverable by reading again; cancellation never is.
    /// </summary>
    internal static bool IsProviderError(Exception error) => error is not OperationCanceledException &&
        error is ElementNotAvailableException or ElementNotEnabledException or COMException or InvalidOperationException or TimeoutException;
}

internal static class TargetMouse
{
    private const uint LeftDown = 0x0002;
    private const uint LeftUp = 0x0004;

    /// <summary>
    /// Clicks the middle of the element after checking that it is still enabled, on screen, named
    /// as expected and the topmost thing of that window at the point.
    /// </summary>
    internal static Task ClickElementAsync(nint window, uint processId, AutomationElement element, CancellationToken token, Func<string, bool> matches)
    {
        var current = element.Current;
        var bounds = current.BoundingRectangle;
        if (current.ProcessId != processId || !current.IsEnabled || current.IsOffscreen || bounds.IsEmpty || !matches(current.Name) || !ElementTools.BelongsToWindow(element, window))
            throw new InvalidOperationException("The control to click changed. Read the window again.");
        var point = new Native.Point { X = (int)Math.Round(bounds.Left + bounds.Width / 2), Y = (int)Math.Round(bounds.Top + bounds.Height / 2) };
        return ClickAtAsync(window, point, token);
    }

    /// <summary>
    /// A real left click at a physical screen point, sent only when that point shows the expected
    /// window and the pointer really reached it.
    /// </summary>
    internal static async Task ClickAtAsync(nint window, Native.Point screen, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (Native.GetAncestor(Native.WindowFromPoint(screen), Native.GetAncestorRoot) != window)
            throw new InvalidOperationException("Another window covers the click point.");
        if (!Native.SetCursorPos(screen.X, screen.Y) || !Native.GetCursorPos(out var at) || at.X != screen.X || at.Y != screen.Y)
            throw new InvalidOperationException("The pointer could not be moved to the click point.");
        // A short pause lets the target see the pointer arrive before the button goes down.
        await Task.Delay(30, token).ConfigureAwait(false);
        Native.Input[] inputs =
        [
            new() { Type = Native.InputMouse, Data = new() { Mouse = new() { Flags = LeftDown } } },
            new() { Type = Native.InputMouse, Data = new() { Mouse = new() { Flags = LeftUp } } }
        ];
        if (Native.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Native.Input>()) != inputs.Length)
            throw new InvalidOperationException("Windows refused the synthetic click.");
    }
}
