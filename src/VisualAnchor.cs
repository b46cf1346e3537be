using System.Windows;

namespace TViewAlertsCopier;

/// <summary>
/// The grey template of a painted button, the DPI it was captured at, and where the saved click
/// lies relative to its top-left corner.
/// </summary>
internal sealed record VisualAnchor(GrayImage Template, Point Offset, double Dpi)
{
    /// <summary>
    /// Below this standard deviation of grey levels, an area has too little detail to be told
    /// apart from plain background.
    /// </summary>
    private const double MinimumDetail = 8;

    internal int Width => Template.Width;
    internal int Height => Template.Height;

    internal static VisualAnchor Create(PixelFrame frame, Int32Rect area, Point click, double dpi)
    {
        if (area.Width < 4 || area.Height < 4 || area.X < 0 || area.Y < 0 || area.X + area.Width > frame.Width || area.Y + area.Height > frame.Height)
            throw new InvalidOperationException("Select an area of at least 4 x 4 pixels inside the screenshot.");
        var template = frame.Luma().Crop(area.X, area.Y, area.Width, area.Height);
        var mean = template.Values.Average();
        if (Math.Sqrt(template.Values.Average(value => (value - mean) * (value - mean))) < MinimumDetail)
            throw new InvalidOperationException("The selected area is too uniform to recognise the button. Select its label or edges.");
        return new(template, new(click.X - area.X, click.Y - area.Y), dpi);
    }
}
