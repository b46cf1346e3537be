using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TViewAlertsCopier;

/// <summary>
/// A low-level mouse hook that reports the next left click with the top-level window under it.
/// It must be created on a thread that pumps messages (the UI thread), because Windows calls the
/// hook on the thread that installed it.
/// </summary>
internal sealed class SelectionHook : IDisposable
{
    private readonly Action<MouseClick> clicked;
    private readonly bool suppress;
    // Held in a field so the garbage collector cannot free the delegate Windows still calls.
    private readonly Native.LowLevelMouseProc callback;
    private nint hook;
    private bool reported;
    private bool swallowUp;

    internal bool Reported => reported;

    public SelectionHook(Action<MouseClick> clicked, bool suppress)
    {
        this.clicked = clicked;
        this.suppress = suppress;
        callback = OnMouse;
        hook = Native.SetWindowsHookEx(Native.MouseHookLowLevel, callback, Native.GetModuleHandle(null), 0);
        if (hook == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "The mouse hook for window selection could not be installed.");
    }

    private nint OnMouse(int code, nint message, nint data)
    {
        if (code >= 0 && hook != 0)
        {
            if (message == Native.MessageLeftButtonDown && !reported)
            {
                reported = true;
                var point = Marshal.PtrToStructure<Native.MouseHookData>(data).Point;
                var window = Native.GetAncestor(Native.WindowFromPoint(point), Native.GetAncestorRoot);
                clicked(MouseClick.Capture(window, point));
                if (suppress)
                {
                    // The button-up of the swallowed press is swallowed too, so the window under
                    // the pointer never sees half a click.
                    swallowUp = true;
                    return 1;
                }
            }
            else if (message == Native.MessageLeftButtonUp && swallowUp)
            {
                // The selection is complete once its press has ended, so the hook removes itself.
                swallowUp = false;
                Dispose();
                return 1;
            }
        }
        return Native.CallNextHookEx(hook, code, message, data);
    }

    public void Dispose()
    {
        if (hook == 0)
            return;
        Native.UnhookWindowsHookEx(hook);
        hook = 0;
    }
}
