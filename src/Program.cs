using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

namespace TViewAlertsCopier;

internal static class Program
{
    private const uint AttachParentProcess = uint.MaxValue;

    /// <summary>
    /// The informational version without the "+commit" suffix the SDK may append.
    /// </summary>
    internal static string WindowTitle { get; } = "TView Alerts Copier " +
        (typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ??
         typeof(Program).Assembly.GetName().Version?.ToString(3));

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AttachConsole(uint processId);

    [STAThread]
    private static int Main(string[] args)
    {
        var app = new Application();
        if (args.Length > 0)
        {
            // A WinExe has no console of its own, so self-test output goes to the one that started
            // it; output redirected to a file or pipe already works without it.
            AttachConsole(AttachParentProcess);
            return args switch
            {
                ["--self-test"] => CopierTests.Core(),
                ["--desktop-test"] => CopierTests.Desktop(app),
                ["--monitor-test"] => CopierTests.Desktop(app, monitorOnly: true),
                ["--visual-test"] => CopierTests.VisualDesktop(app),
                ["--target-check-test"] => CopierTests.TargetCheckDesktop(app),
                ["--probe", var window, var pid, .. var rest] when rest is [] or ["--return"] &&
                    TryHandle(window, out var handle) && uint.TryParse(pid, out var processId)
                    => LatestAlertsReader.Probe(handle, processId, exerciseReturn: rest is ["--return"]),
                _ => Usage()
            };
        }

        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TViewAlertsCopier");
        var main = new CopierWindow(Path.Combine(directory, "transmissions.jsonl"));
        // The reminder is a dialog owned by the main window, so it waits until that window is on
        // screen.
        main.ContentRendered += (_, _) => main.ShowSupport(automatic: true);
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
        return app.Run(main);
    }

    /// <summary>
    /// Window handles are accepted in decimal or as 0x hex, as tools show them either way.
    /// </summary>
    private static bool TryHandle(string text, out nint handle)
    {
        var parsed = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.TryParse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)
            : long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        handle = (nint)value;
        return parsed && value != 0;
    }

    private static int Usage()
    {
        Console.WriteLine("""
            Usage: TViewAlertsCopier [switch]
              (none)                          start the copier
              --self-test                     logic checks, no windows
              --desktop-test                  full desktop run on synthetic windows
              --monitor-test                  desktop run without target binding or sending
              --visual-test                   painted BUY/SELL buttons found by their pixels
              --target-check-test             the one-minute passive target check (takes over a minute)
              --probe <hwnd> <pid> [--return] read a real TradingView window; --return also
                                              switches its Desktop tab away and back
            """);
        return 2;
    }
}
