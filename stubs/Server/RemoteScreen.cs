using SkiaSharp;

/// <summary>The stand-in's remote desktop: a 1280x720 picture with the device name, the last input
/// received and a mark where the pointer is, sent as two JPEG tiles.</summary>
class RemoteScreen(string machineName)
{
    public const int Width = 1280;
    public const int Height = 720;

    public (int X, int Y)? Pointer { get; set; }

    public IEnumerable<(int Y, byte[] Jpeg)> Draw(string lastInput)
    {
        using var bitmap = new SKBitmap(Width, Height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(new SKColor(20, 60, 110));
            using var text = new SKPaint { Color = SKColors.White, TextSize = 40, IsAntialias = true };
            canvas.DrawText("Área de trabalho de " + machineName, 60, 120, text);
            text.TextSize = 28;
            canvas.DrawText("Última entrada: " + lastInput, 60, 200, text);
            using var grid = new SKPaint { Color = new SKColor(255, 255, 255, 60) };
            for (var x = 0; x < Width; x += 160)
            {
                canvas.DrawLine(x, 0, x, Height, grid);
            }
            for (var y = 0; y < Height; y += 90)
            {
                canvas.DrawLine(0, y, Width, y, grid);
            }
            if (Pointer is { } p)
            {
                using var mark = new SKPaint { Color = SKColors.OrangeRed, StrokeWidth = 3, IsStroke = true, IsAntialias = true };
                canvas.DrawCircle(p.X, p.Y, 12, mark);
                canvas.DrawText($"{p.X},{p.Y}", p.X + 16, p.Y - 16, text);
            }
        }

        foreach (var top in new[] { 0, Height / 2 })
        {
            using var tile = new SKBitmap(Width, Height / 2);
            bitmap.ExtractSubset(tile, new SKRectI(0, top, Width, top + Height / 2));
            using var image = SKImage.FromBitmap(tile);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 80);
            yield return (top, data.ToArray());
        }
    }

    /// <summary>A small arrow, its hot spot at the tip (0, 0).</summary>
    public static byte[] Cursor()
    {
        using var bitmap = new SKBitmap(16, 16);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.Transparent);
            using var path = new SKPath();
            path.MoveTo(0, 0);
            path.LineTo(0, 14);
            path.LineTo(10, 10);
            path.Close();
            using var fill = new SKPaint { Color = SKColors.White, IsAntialias = true };
            canvas.DrawPath(path, fill);
        }
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }
}
