using System.Windows;

namespace TViewAlertsCopier.Tests;

public class VisualTests
{
    private static PixelFrame Blank(int width, int height) => new(width, height,
        [.. Enumerable.Range(0, width * height * 4).Select(value => (byte)(value % 4 == 3 ? 255 : 24))]);

    private static void Paste(PixelFrame frame, PixelFrame patch, int left, int top)
    {
        for (var row = 0; row < patch.Height; row++)
            Buffer.BlockCopy(patch.Pixels, row * patch.Width * 4, frame.Pixels, ((top + row) * frame.Width + left) * 4, patch.Width * 4);
    }

    /// <summary>
    /// A 72 x 36 button face of irregular 4 x 4 blocks, with strong contrast.
    /// </summary>
    private static PixelFrame Template()
    {
        var template = Blank(72, 36);
        for (var y = 0; y < template.Height; y++)
            for (var x = 0; x < template.Width; x++)
            {
                var offset = (y * template.Width + x) * 4;
                template.Pixels[offset] = template.Pixels[offset + 1] = template.Pixels[offset + 2] =
                    (byte)((x / 4 * 17 + y / 4 * 31 + x / 4 * (y / 4)) % 7 < 3 ? 235 : 35);
            }
        return template;
    }

    private static VisualAnchor Anchor()
    {
        var surface = Blank(280, 160);
        Paste(surface, Template(), 25, 30);
        return VisualAnchor.Create(surface, new Int32Rect(25, 30, 72, 36), new Point(60, 48), 96);
    }

    private static readonly Int32Rect Whole = new(0, 0, 280, 160);

    [Fact]
    public void FindsTheTemplateAfterMovementInAWholeWindow()
    {
        var anchor = Anchor();
        var window = Blank(1280, 720);
        Paste(window, Template(), 901, 455);
        var match = VisualMatcher.Find(window, anchor, new Int32Rect(0, 0, 1280, 720), 96, CancellationToken.None);
        Assert.Equal((901, 455, 1.0), (match.Area.X, match.Area.Y, match.Scale));
        Assert.Equal((35.0, 18.0), (anchor.Offset.X, anchor.Offset.Y));
        Assert.True(match.Score > 0.99);
        Assert.Equal(match.Score, VisualMatcher.At(window, anchor, match.Area), 6);
    }

    [Fact]
    public void AccountsForDpiScaling()
    {
        var gray = Template().Gray(90, 45);
        var scaled = Blank(90, 45);
        for (var index = 0; index < gray.Values.Length; index++)
            scaled.Pixels[index * 4] = scaled.Pixels[index * 4 + 1] = scaled.Pixels[index * 4 + 2] = (byte)Math.Round(gray.Values[index]);
        var frame = Blank(280, 160);
        Paste(frame, scaled, 150, 65);
        var match = VisualMatcher.Find(frame, Anchor(), Whole, 120, CancellationToken.None);
        Assert.Equal((150, 65, 90, 45), (match.Area.X, match.Area.Y, match.Area.Width, match.Area.Height));
        Assert.Equal(1.25, match.Scale, 2);
    }

    [Fact]
    public void RefusesDuplicateAndMissingTemplates()
    {
        var twice = Blank(280, 160);
        Paste(twice, Template(), 145, 94);
        Paste(twice, Template(), 25, 30);
        Assert.Throws<InvalidOperationException>(() => VisualMatcher.Find(twice, Anchor(), Whole, 96, CancellationToken.None));
        Assert.Throws<InvalidOperationException>(() => VisualMatcher.Find(Blank(280, 160), Anchor(), Whole, 96, CancellationToken.None));
    }

    [Fact]
    public void RefusesUniformArea() =>
        Assert.Throws<InvalidOperationException>(() => VisualAnchor.Create(Blank(80, 40), new Int32Rect(0, 0, 80, 40), new Point(20, 20), 96));

    [Fact]
    public void HonoursCancellation()
    {
        using var cancellation = new CancellationTokenSource();
        cancellation.Cancel();
        Assert.Throws<OperationCanceledException>(() => VisualMatcher.Find(Blank(280, 160), Anchor(), Whole, 96, cancellation.Token));
    }
}
