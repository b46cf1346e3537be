namespace TViewAlertsCopier;

/// <summary>
/// A screenshot: BGRA, 4 bytes a pixel, rows top-down with no padding.
/// </summary>
internal sealed record PixelFrame(int Width, int Height, byte[] Pixels)
{
    /// <summary>
    /// The whole frame as one grey value a pixel, resampled to width x height.
    /// </summary>
    internal GrayImage Gray(int width, int height) => Luma().Resample(width, height);

    internal GrayImage Luma()
    {
        var values = new double[Width * Height];
        for (var index = 0; index < values.Length; index++)
            values[index] = 0.114 * Pixels[index * 4] + 0.587 * Pixels[index * 4 + 1] + 0.299 * Pixels[index * 4 + 2];
        return new(Width, Height, values);
    }
}

internal sealed record GrayImage(int Width, int Height, double[] Values)
{
    /// <summary>
    /// Area averaging: each target pixel is the mean of the source area it covers, weighted by the
    /// covered fraction of each source pixel. It serves both shrinking and enlarging.
    /// </summary>
    internal GrayImage Resample(int width, int height)
    {
        if (width == Width && height == Height)
            return this;
        var result = new double[width * height];
        double scaleX = (double)Width / width, scaleY = (double)Height / height;
        for (var y = 0; y < height; y++)
        {
            double top = y * scaleY, bottom = top + scaleY;
            for (var x = 0; x < width; x++)
            {
                double left = x * scaleX, right = left + scaleX, sum = 0, weight = 0;
                for (var sy = (int)top; sy < bottom && sy < Height; sy++)
                {
                    var coverY = Math.Min(bottom, sy + 1) - Math.Max(top, sy);
                    for (var sx = (int)left; sx < right && sx < Width; sx++)
                    {
                        var cover = coverY * (Math.Min(right, sx + 1) - Math.Max(left, sx));
                        sum += Values[sy * Width + sx] * cover;
                        weight += cover;
                    }
                }
                result[y * width + x] = weight > 0 ? sum / weight : 0;
            }
        }
        return new(width, height, result);
    }

    internal GrayImage Crop(int left, int top, int width, int height)
    {
        var values = new double[width * height];
        for (var y = 0; y < height; y++)
            Array.Copy(Values, (top + y) * Width + left, values, y * width, width);
        return new(width, height, values);
    }
}
