using System.Windows;

namespace TViewAlertsCopier;

internal sealed record VisualMatch(Int32Rect Area, double Scale, double Score);

/// <summary>
/// Finds a VisualAnchor in a screenshot by normalized cross-correlation of grey values, which
/// ignores uniform changes of brightness and contrast.
/// </summary>
internal static class VisualMatcher
{
    internal const double Threshold = 0.9;
    /// <summary>
    /// A second, separate place scoring within this margin of the best makes the match ambiguous.
    /// </summary>
    private const double UniqueMargin = 0.03;
    /// <summary>
    /// The coarse pass shrinks the template to about this many pixels on its shorter side.
    /// </summary>
    private const int CoarseSide = 8;

    /// <summary>
    /// Coarse to fine: a shrunken search proposes candidates, and each is refined at full
    /// resolution around its position, so a whole client area stays fast to search.
    /// </summary>
    internal static VisualMatch Find(PixelFrame frame, VisualAnchor anchor, Int32Rect search, double dpi, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var scale = dpi / anchor.Dpi;
        var template = anchor.Template.Resample(Math.Max(1, (int)Math.Round(anchor.Width * scale)), Math.Max(1, (int)Math.Round(anchor.Height * scale)));
        int left = Math.Max(0, search.X), top = Math.Max(0, search.Y);
        int right = Math.Min(frame.Width, search.X + search.Width), bottom = Math.Min(frame.Height, search.Y + search.Height);
        if (right - left < template.Width || bottom - top < template.Height)
            throw new InvalidOperationException("The saved button template does not fit in the window at its current size.");
        var image = frame.Luma().Crop(left, top, right - left, bottom - top);

        var factor = Math.Max(1, Math.Min(template.Width, template.Height) / CoarseSide);
        var coarseImage = image.Resample(image.Width / factor, image.Height / factor);
        var coarseTemplate = template.Resample(Math.Max(1, template.Width / factor), Math.Max(1, template.Height / factor));
        int columns = coarseImage.Width - coarseTemplate.Width + 1, rows = coarseImage.Height - coarseTemplate.Height + 1;
        var coarse = new double[rows, columns];
        foreach (var score in Scores(coarseImage, coarseTemplate, 0, 0, columns - 1, rows - 1, token))
            coarse[score.Y, score.X] = score.Score;
        // Local maxima of the coarse pass are the candidates; a weak coarse score is still refined
        // because shrinking blurs fine detail.
        bool LocalMaximum(int x, int y) => coarse[y, x] >= 0.5 &&
            Enumerable.Range(Math.Max(0, y - 1), Math.Min(rows, y + 2) - Math.Max(0, y - 1))
                .All(ny => Enumerable.Range(Math.Max(0, x - 1), Math.Min(columns, x + 2) - Math.Max(0, x - 1)).All(nx => coarse[ny, nx] <= coarse[y, x]));
        var candidates = Enumerable.Range(0, rows).SelectMany(y => Enumerable.Range(0, columns).Where(x => LocalMaximum(x, y)).Select(x => new Candidate(x, y, coarse[y, x])))
            .OrderByDescending(candidate => candidate.Score)
            .Take(32);

        var peaks = candidates.Select(candidate => Scores(image, template,
                (candidate.X - 1) * factor, (candidate.Y - 1) * factor, (candidate.X + 1) * factor, (candidate.Y + 1) * factor, token)
            .MaxBy(score => score.Score))
            .OrderByDescending(peak => peak.Score)
            .ToArray();
        if (peaks.Length == 0 || peaks[0].Score < Threshold)
            throw new InvalidOperationException($"The saved button image was not found (best score {(peaks.Length == 0 ? 0 : peaks[0].Score):F3}).");
        var best = peaks[0];
        if (peaks.Skip(1).Any(peak => peak.Score >= best.Score - UniqueMargin
                && (Math.Abs(peak.X - best.X) >= template.Width / 2 || Math.Abs(peak.Y - best.Y) >= template.Height / 2)))
            throw new InvalidOperationException("The saved button image appears more than once. No click target was chosen.");
        return new(new(left + best.X, top + best.Y, template.Width, template.Height), scale, best.Score);
    }

    /// <summary>
    /// The score of the anchor at one area of the frame, the template resized to that area.
    /// </summary>
    internal static double At(PixelFrame frame, VisualAnchor anchor, Int32Rect area) =>
        Score(frame.Luma().Crop(area.X, area.Y, area.Width, area.Height), anchor.Template.Resample(area.Width, area.Height), 0, 0);

    private readonly record struct Candidate(int X, int Y, double Score);

    private static List<Candidate> Scores(GrayImage image, GrayImage template, int fromX, int fromY, int toX, int toY, CancellationToken token)
    {
        var scores = new List<Candidate>();
        for (var y = Math.Max(0, fromY); y <= Math.Min(toY, image.Height - template.Height); y++)
        {
            token.ThrowIfCancellationRequested();
            for (var x = Math.Max(0, fromX); x <= Math.Min(toX, image.Width - template.Width); x++)
                scores.Add(new(x, y, Score(image, template, x, y)));
        }
        return scores;
    }

    /// <summary>
    /// Normalized cross-correlation in -1..1; a flat window or template scores 0.
    /// </summary>
    private static double Score(GrayImage image, GrayImage template, int x, int y)
    {
        double sumI = 0, sumI2 = 0, sumT = 0, sumT2 = 0, sumIT = 0;
        var count = template.Width * template.Height;
        for (var row = 0; row < template.Height; row++)
        {
            var imageOffset = (y + row) * image.Width + x;
            var templateOffset = row * template.Width;
            for (var column = 0; column < template.Width; column++)
            {
                double i = image.Values[imageOffset + column], t = template.Values[templateOffset + column];
                sumI += i; sumI2 += i * i; sumT += t; sumT2 += t * t; sumIT += i * t;
            }
        }
        var varianceI = sumI2 - sumI * sumI / count;
        var varianceT = sumT2 - sumT * sumT / count;
        return varianceI <= 1e-6 || varianceT <= 1e-6 ? 0 : (sumIT - sumI * sumT / count) / Math.Sqrt(varianceI * varianceT);
    }
}
