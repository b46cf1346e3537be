using System.Runtime.InteropServices;

namespace TViewAlertsCopier;

internal static class NativeExtra
{
    private const int ImmersiveDarkMode = 20;
    // Windows 10 builds before 20H1 know the same attribute under this earlier number.
    private const int ImmersiveDarkModeBefore20H1 = 19;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>
    /// Asks DWM for a dark title bar; older systems that know neither attribute keep the light one.
    /// </summary>
    internal static void DarkTitleBar(nint window)
    {
        int enabled = 1;
        if (DwmSetWindowAttribute(window, ImmersiveDarkMode, ref enabled, sizeof(int)) != 0)
            DwmSetWindowAttribute(window, ImmersiveDarkModeBefore20H1, ref enabled, sizeof(int));
    }
}
