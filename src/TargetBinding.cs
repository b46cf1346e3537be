using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;

namespace TViewAlertsCopier;

/// <summary>
/// A screenshot of a window's client area: Origin is its top-left on the screen and Dpi the
/// window's DPI, both in physical pixels.
/// </summary>
internal sealed record WindowImage(PixelFrame Frame, Point Origin, double Dpi);

/// <summary>
/// Where a target is now. Binding carries the current position; VisualScore is 1 for targets
/// found without a visual template.
/// </summary>
internal sealed record ResolvedTarget(TargetBinding Binding, AutomationElement Element, Native.Point Screen, double VisualScore);

/// <summary>
/// A QTY field or a BUY/SELL button chosen by pointing at it. Semantic controls are found again
/// by their stable identity; any other element is clicked at its saved client coordinates, or at
/// its visual template when one is set.
/// </summary>
internal sealed record TargetBinding
{
    /// <summary>
    /// Points closer than this on one painted element are one click target.
    /// </summary>
    private const int SamePointPixels = 4;
    /// <summary>
    /// A painted element whose bounds moved by more than this has a changed layout.
    /// </summary>
    private const double LayoutTolerance = 1;
    private const uint SourceCopy = 0x00CC0020;
    // Includes layered windows, so the copy is what the user actually sees over the target.
    private const uint CaptureLayered = 0x40000000;
    private const int Restore = 9;

    internal nint Window { get; private init; }
    internal uint ProcessId { get; private init; }
    internal AutomationElement Element { get; private init; } = null!;
    internal int ClientX { get; init; }
    internal int ClientY { get; init; }
    internal bool CoordinateOnly { get; private init; }
    internal VisualAnchor? Visual { get; init; }

    private bool Quantity { get; init; }
    private string AutomationId { get; init; } = "";
    private ControlType Kind { get; init; } = ControlType.Custom;
    private string Name { get; init; } = "";
    private string ClassName { get; init; } = "";
    /// <summary>
    /// The chosen point inside the element, so an off-centre choice stays off-centre when the
    /// control moves.
    /// </summary>
    private Vector Offset { get; init; }
    /// <summary>
    /// The element's bounds relative to the client area at capture, to notice layout changes.
    /// </summary>
    private Rect Bounds { get; init; }
    private AutomationElement? Tab { get; init; }
    private string TabAutomationId { get; init; } = "";
    private string TabName { get; init; } = "";

    private string Description => $"{(Quantity ? "QTY" : "The side")} target ({Kind.ProgrammaticName.Replace("ControlType.", "")} \"{Name}\"{(AutomationId.Length > 0 ? " #" + AutomationId : ClassName.Length > 0 ? " ." + ClassName : "")})";

    /// <summary>
    /// Reads the element under the chosen point without clicking or typing anything.
    /// </summary>
    internal static TargetBinding Capture(MouseClick click, bool quantity)
    {
        var window = click.Window;
        Native.GetWindowThreadProcessId(window, out uint processId);
        if (processId == 0 || processId != click.ProcessId)
            throw new InvalidOperationException("The selected window is no longer available.");
        var client = ClientArea(window);
        if (!client.Contains(click.Screen))
            throw new InvalidOperationException("Choose a point inside the window's content, not its title bar or border.");
        var hit = AutomationElement.FromPoint(new(click.Screen.X, click.Screen.Y));
        if (hit is null || !ElementTools.BelongsToWindow(hit, window))
            throw new InvalidOperationException("The chosen point does not belong to the selected window.");

        // The pointer often lands on a label inside the control, so the control is looked for
        // among the enclosing elements.
        var element = quantity
            ? Enclosing(hit, window, Editable) ?? throw new InvalidOperationException("QTY must be an editable field. Point at the quantity box itself.")
            : Enclosing(hit, window, item => item.Current.ControlType == ControlType.Button) ?? hit;
        var info = element.Current;
        var bounds = info.BoundingRectangle;
        if (bounds.IsEmpty)
            throw new InvalidOperationException("The chosen control has no position on the screen.");
        var tab = Enclosing(element, window, item => item.Current.ControlType == ControlType.TabItem);
        return new TargetBinding
        {
            Window = window,
            ProcessId = processId,
            Element = element,
            ClientX = click.Screen.X - client.Origin.X,
            ClientY = click.Screen.Y - client.Origin.Y,
            CoordinateOnly = !quantity && info.ControlType != ControlType.Button,
            Quantity = quantity,
            AutomationId = info.AutomationId,
            Kind = info.ControlType,
            Name = info.Name,
            ClassName = info.ClassName,
            Offset = new(click.Screen.X - bounds.Left, click.Screen.Y - bounds.Top),
            Bounds = Relative(bounds, client),
            Tab = tab,
            TabAutomationId = tab?.Current.AutomationId ?? "",
            TabName = tab?.Current.Name ?? ""
        };
    }

    /// <summary>
    /// A copy of the client area straight from the screen, so it shows exactly what a click there
    /// would hit.
    /// </summary>
    internal WindowImage CaptureImage(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        CheckWindow();
        return Shoot(ClientArea(Window), token);
    }

    /// <summary>
    /// With activate false nothing is focused, typed or clicked, so a timer may call it freely.
    /// </summary>
    internal ResolvedTarget Resolve(CancellationToken token, bool activate)
    {
        token.ThrowIfCancellationRequested();
        try
        {
            CheckWindow();
            if (activate)
                Activate(token);
            var client = ClientArea(Window);
            var scope = Scope();
            var resolved = Visual is not null ? ResolveVisual(Visual, client, token)
                : CoordinateOnly ? ResolveCoordinate(client)
                : ResolveSemantic(scope, client);
            if (!client.Contains(resolved.Screen))
                throw new InvalidOperationException(Description + " is outside the window's content area.");
            if (Native.GetAncestor(Native.WindowFromPoint(resolved.Screen), Native.GetAncestorRoot) != Window)
                throw new InvalidOperationException(Description + " is covered by another window.");
            token.ThrowIfCancellationRequested();
            return resolved;
        }
        catch (Exception error) when (error is ElementNotAvailableException or ElementNotEnabledException or COMException)
        {
            throw new InvalidOperationException(Description + " is not available: " + error.Message, error);
        }
    }

    /// <summary>
    /// Two semantic bindings are one target when they name one element; two coordinate bindings
    /// only when their points nearly coincide, since one painted panel can hold both sides.
    /// </summary>
    internal bool IsSameClickTarget(TargetBinding other)
    {
        if (Window != other.Window)
            return false;
        if (CoordinateOnly && other.CoordinateOnly)
            return Math.Abs(ClientX - other.ClientX) <= SamePointPixels && Math.Abs(ClientY - other.ClientY) <= SamePointPixels;
        return Automation.Compare(Element, other.Element);
    }

    private ResolvedTarget ResolveSemantic(AutomationElement scope, ClientRect client)
    {
        var identity = AutomationId.Length > 0
            ? new PropertyCondition(AutomationElement.AutomationIdProperty, AutomationId)
            : new PropertyCondition(AutomationElement.NameProperty, Name);
        var matches = scope.FindAll(TreeScope.Descendants,
            new AndCondition(identity, new PropertyCondition(AutomationElement.ControlTypeProperty, Kind)));
        if (matches.Count == 0)
            throw new InvalidOperationException(Description + " is missing.");
        if (matches.Count > 1)
            throw new InvalidOperationException(Description + " is ambiguous: " + matches.Count + " controls match it.");
        var element = matches[0];
        var info = element.Current;
        var bounds = info.BoundingRectangle;
        if (info.ProcessId != ProcessId || !info.IsEnabled || info.IsOffscreen || bounds.IsEmpty || !ElementTools.BelongsToWindow(element, Window))
            throw new InvalidOperationException(Description + " is disabled or not visible.");
        if (Quantity && !Editable(element))
            throw new InvalidOperationException(Description + " is no longer editable.");
        var screen = new Native.Point
        {
            X = (int)Math.Round(bounds.Left + Offset.X),
            Y = (int)Math.Round(bounds.Top + Offset.Y)
        };
        if (!bounds.Contains(screen.X, screen.Y))
            throw new InvalidOperationException(Description + " became too small for the saved point.");
        return new(Moved(element, screen, client, bounds), element, screen, 1);
    }

    /// <summary>
    /// A painted target has nothing to be found by, so its point is only trusted while the same
    /// element sits there with the same layout. Its name may change freely.
    /// </summary>
    private ResolvedTarget ResolveCoordinate(ClientRect client)
    {
        var screen = new Native.Point { X = client.Origin.X + ClientX, Y = client.Origin.Y + ClientY };
        var element = AutomationElement.FromPoint(new(screen.X, screen.Y));
        if (element is null || !Automation.Compare(element, Element))
            throw new InvalidOperationException(Description + " changed: another element is at the saved point.");
        var bounds = Relative(element.Current.BoundingRectangle, client);
        if (Math.Abs(bounds.X - Bounds.X) > LayoutTolerance || Math.Abs(bounds.Y - Bounds.Y) > LayoutTolerance
            || Math.Abs(bounds.Width - Bounds.Width) > LayoutTolerance || Math.Abs(bounds.Height - Bounds.Height) > LayoutTolerance)
            throw new InvalidOperationException(Description + " changed its layout. Set its coordinates again.");
        return new(this, element, screen, 1);
    }

    private ResolvedTarget ResolveVisual(VisualAnchor anchor, ClientRect client, CancellationToken token)
    {
        var shot = Shoot(client, token);
        var match = VisualMatcher.Find(shot.Frame, anchor, new Int32Rect(0, 0, shot.Frame.Width, shot.Frame.Height), shot.Dpi, token);
        var screen = new Native.Point
        {
            X = client.Origin.X + (int)Math.Round(match.Area.X + anchor.Offset.X * match.Scale),
            Y = client.Origin.Y + (int)Math.Round(match.Area.Y + anchor.Offset.Y * match.Scale)
        };
        var element = AutomationElement.FromPoint(new(screen.X, screen.Y));
        if (element is null || !ElementTools.BelongsToWindow(element, Window))
            throw new InvalidOperationException(Description + ": the visual match is not part of the target window.");
        return new(Moved(element, screen, client, element.Current.BoundingRectangle), element, screen, match.Score);
    }

    private TargetBinding Moved(AutomationElement element, Native.Point screen, ClientRect client, Rect bounds) => this with
    {
        Element = element,
        ClientX = screen.X - client.Origin.X,
        ClientY = screen.Y - client.Origin.Y,
        Bounds = Relative(bounds, client)
    };

    /// <summary>
    /// The saved target tab must be the selected one, found by its AutomationId or, without one,
    /// as the very same element, because several tabs may share a header.
    /// </summary>
    private AutomationElement Scope()
    {
        var root = AutomationElement.FromHandle(Window);
        if (Tab is null)
            return root;
        var candidates = root.FindAll(TreeScope.Descendants, TabAutomationId.Length > 0
            ? new AndCondition(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TabItem),
                new PropertyCondition(AutomationElement.AutomationIdProperty, TabAutomationId))
            : new AndCondition(new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TabItem),
                new PropertyCondition(AutomationElement.NameProperty, TabName)));
        var tabs = candidates.Cast<AutomationElement>()
            .Where(tab => TabAutomationId.Length > 0 || Automation.Compare(tab, Tab)).ToList();
        if (tabs.Count == 0)
            throw new InvalidOperationException($"The target tab \"{TabName}\" is missing.");
        if (tabs.Count > 1)
            throw new InvalidOperationException($"The target tab \"{TabName}\" is ambiguous.");
        if (!tabs[0].TryGetCurrentPattern(SelectionItemPattern.Pattern, out var pattern) || !((SelectionItemPattern)pattern).Current.IsSelected)
            throw new InvalidOperationException($"The target tab \"{TabName}\" is not the selected one. Select it again.");
        return tabs[0];
    }

    private void CheckWindow()
    {
        Native.GetWindowThreadProcessId(Window, out uint processId);
        if (!IsWindow(Window) || processId != ProcessId)
            throw new InvalidOperationException("The target window was closed or replaced. Set the targets again.");
    }

    /// <summary>
    /// Waits briefly for the window to come to the front and repaint, so what is resolved next is
    /// what the click will meet.
    /// </summary>
    private void Activate(CancellationToken token)
    {
        if (IsIconic(Window))
            Native.ShowWindowAsync(Window, Restore);
        if (Native.GetForegroundWindow() == Window && !IsIconic(Window))
            return;
        Native.SetForegroundWindow(Window);
        for (var attempt = 0; attempt < 20 && (Native.GetForegroundWindow() != Window || IsIconic(Window)); attempt++)
            token.WaitHandle.WaitOne(50);
        token.WaitHandle.WaitOne(100);
        token.ThrowIfCancellationRequested();
    }

    private static bool Editable(AutomationElement element) =>
        element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern) && !((ValuePattern)pattern).Current.IsReadOnly;

    /// <summary>
    /// The element itself or its nearest ancestor that passes, stopping below the window itself.
    /// </summary>
    private static AutomationElement? Enclosing(AutomationElement start, nint window, Func<AutomationElement, bool> accept)
    {
        var walker = TreeWalker.ControlViewWalker;
        for (var current = start; current is not null && current.Current.NativeWindowHandle != window; current = walker.GetParent(current))
            if (accept(current))
                return current;
        return null;
    }

    private static Rect Relative(Rect bounds, ClientRect client) =>
        new(bounds.X - client.Origin.X, bounds.Y - client.Origin.Y, bounds.Width, bounds.Height);

    private static ClientRect ClientArea(nint window)
    {
        var origin = new Native.Point();
        if (!ClientToScreen(window, ref origin) || !GetClientRect(window, out var rect))
            throw new InvalidOperationException("The target window is no longer available.");
        if (rect.Right <= 0 || rect.Bottom <= 0)
            throw new InvalidOperationException("The target window is minimized or has no content area.");
        return new(origin, rect.Right, rect.Bottom);
    }

    private WindowImage Shoot(ClientRect client, CancellationToken token)
    {
        var pixels = new byte[client.Width * client.Height * 4];
        var screen = GetDC(0);
        if (screen == 0)
            throw new InvalidOperationException("The screen could not be read.");
        try
        {
            var memory = CreateCompatibleDC(screen);
            if (memory == 0)
                throw new InvalidOperationException("The screen could not be read.");
            try
            {
                // A negative height makes the section top-down, the row order PixelFrame uses.
                var header = new BitmapInfoHeader
                {
                    Size = Marshal.SizeOf<BitmapInfoHeader>(),
                    Width = client.Width,
                    Height = -client.Height,
                    Planes = 1,
                    BitCount = 32
                };
                var bitmap = CreateDIBSection(screen, ref header, 0, out var bits, 0, 0);
                if (bitmap == 0 || bits == 0)
                    throw new InvalidOperationException("The screen could not be read.");
                try
                {
                    var previous = SelectObject(memory, bitmap);
                    var copied = BitBlt(memory, 0, 0, client.Width, client.Height, screen, client.Origin.X, client.Origin.Y, SourceCopy | CaptureLayered);
                    SelectObject(memory, previous);
                    GdiFlush();
                    if (!copied)
                        throw new InvalidOperationException("The screen could not be read.");
                    Marshal.Copy(bits, pixels, 0, pixels.Length);
                }
                finally { DeleteObject(bitmap); }
            }
            finally { DeleteDC(memory); }
        }
        finally { ReleaseDC(0, screen); }
        token.ThrowIfCancellationRequested();
        // The screen leaves alpha undefined; every captured pixel is opaque.
        for (var index = 3; index < pixels.Length; index += 4)
            pixels[index] = 255;
        var dpi = GetDpiForWindow(Window);
        return new(new PixelFrame(client.Width, client.Height, pixels), new(client.Origin.X, client.Origin.Y), dpi == 0 ? 96 : dpi);
    }

    private readonly record struct ClientRect(Native.Point Origin, int Width, int Height)
    {
        internal bool Contains(Native.Point screen) =>
            screen.X >= Origin.X && screen.Y >= Origin.Y && screen.X < Origin.X + Width && screen.Y < Origin.Y + Height;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ClrUsed;
        public int ClrImportant;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ClientToScreen(nint window, ref Native.Point point);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetClientRect(nint window, out Native.Rect rect);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindow(nint window);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(nint window);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint window);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint window, nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateDIBSection(nint dc, ref BitmapInfoHeader info, uint usage, out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint dc, nint item);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool BitBlt(nint target, int x, int y, int width, int height, nint source, int sourceX, int sourceY, uint operation);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GdiFlush();

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(nint item);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteDC(nint dc);
}
