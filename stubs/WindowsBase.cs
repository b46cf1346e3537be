// Stand-in, for the Linux test build only, for the two structs of WPF's WindowsBase that the
// WPF-free files use. The app itself builds against the real WindowsBase.
namespace System.Windows;

internal struct Int32Rect(int x, int y, int width, int height)
{
    public int X { get; set; } = x;
    public int Y { get; set; } = y;
    public int Width { get; set; } = width;
    public int Height { get; set; } = height;
}

internal struct Point(double x, double y)
{
    public double X { get; set; } = x;
    public double Y { get; set; } = y;
}
