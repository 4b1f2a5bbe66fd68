/*
 * Keeps a bitmap canvas that only ever grows, paints decoded JPEG patches into it at given
 * offsets, and draws the whole canvas into a target rectangle on request. ApplyFrame checks
 * extents and decodes before taking _syncRoot, then grows the canvas and paints while holding it,
 * and raises Updated once the lock is released. Draw, CurrentSize and Dispose take the same lock,
 * so they don't overlap a canvas swap or a paint.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace Remotely.Agent.Tray.Native;

public sealed class FrameBuffer : IDisposable
{
    private readonly object _syncRoot = new();
    private Bitmap? _bitmap;

    public event Action? Updated;

    public void ApplyFrame(float x, float y, float width, float height, byte[] jpegBytes)
    {
        if (!IsValidExtent(x, width))
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        if (!IsValidExtent(y, height))
        {
            throw new ArgumentOutOfRangeException(nameof(height));
        }

        using var stream = new MemoryStream(jpegBytes);
        using var image = Image.FromStream(stream);

        // Rounds up so fractional extents fit: x=10.2 and width=5.5 need 16 columns.
        var neededWidth = (int)Math.Ceiling(x + width);
        var neededHeight = (int)Math.Ceiling(y + height);

        lock (_syncRoot)
        {
            EnsureCapacity(neededWidth, neededHeight);

            using var graphics = Graphics.FromImage(_bitmap!);
            graphics.DrawImage(image, x, y, width, height);
        }

        // Handlers run without the lock held, so they can call Draw or CurrentSize.
        Updated?.Invoke();
    }

    private static bool IsValidExtent(float offset, float length)
    {
        // Summing in double guarantees the later int casts fit: offset 0 with length 3e9 is
        // rejected.
        return float.IsFinite(offset) &&
               float.IsFinite(length) &&
               offset >= 0 &&
               length >= 0 &&
               Math.Ceiling((double)offset + length) <= int.MaxValue;
    }

    private void EnsureCapacity(int neededWidth, int neededHeight)
    {
        if (_bitmap is not null &&
            _bitmap.Width >= neededWidth &&
            _bitmap.Height >= neededHeight)
        {
            return;
        }

        // The canvas never shrinks: a 100x50 canvas that must reach 80x60 becomes 100x60.
        var newWidth = Math.Max(neededWidth, _bitmap?.Width ?? 0);
        var newHeight = Math.Max(neededHeight, _bitmap?.Height ?? 0);

        var replacement = new Bitmap(newWidth, newHeight);
        if (_bitmap is not null)
        {
            using var graphics = Graphics.FromImage(replacement);
            // Copies the old content to the origin so regions not covered by this patch are kept.
            graphics.DrawImage(_bitmap, 0, 0);
            _bitmap.Dispose();
        }

        _bitmap = replacement;
    }

    public void Draw(Graphics graphics, Rectangle destination)
    {
        lock (_syncRoot)
        {
            if (_bitmap is null)
            {
                return;
            }

            graphics.DrawImage(_bitmap, destination);
        }
    }

    public Size? CurrentSize
    {
        get
        {
            lock (_syncRoot)
            {
                return _bitmap is null ? null : new Size(_bitmap.Width, _bitmap.Height);
            }
        }
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            _bitmap?.Dispose();
            _bitmap = null;
        }
    }
}
