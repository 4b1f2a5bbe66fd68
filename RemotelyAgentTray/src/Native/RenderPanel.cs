using System.Drawing;
using System.Windows.Forms;

namespace Remotely.Agent.Tray.Native;

public sealed class RenderPanel : Panel
{
    private readonly FrameBuffer _frameBuffer;

    public RenderPanel(FrameBuffer frameBuffer)
    {
        _frameBuffer = frameBuffer;
        SetStyle(
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.UserPaint |
            ControlStyles.OptimizedDoubleBuffer,
            true);
        TabStop = true;
    }

    public Bitmap? CursorImage { get; set; }

    // Hot-spot of the cursor image, i.e. which pixel within the bitmap sits exactly
    // at the cursor position.
    public Point CursorHotSpot { get; set; }

    // Position at which the cursor is drawn. (-1, -1) means no cursor is drawn.
    public Point CursorPosition { get; set; } = new(-1, -1);

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        var frameSize = _frameBuffer.CurrentSize;
        if (frameSize is null)
        {
            return;
        }

        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;

        // The frame is scaled into a centered rectangle, so its aspect ratio is kept inside any
        // window size.
        var letterboxed = GetLetterboxedRect(ClientSize, frameSize.Value);
        _frameBuffer.Draw(e.Graphics, letterboxed);

        // The cursor is drawn on top of the frame.
        if (CursorImage is not null && CursorPosition.X >= 0)
        {
            // The hot-spot is subtracted so the hot-spot pixel lands on CursorPosition. The cursor
            // is drawn unscaled in client coordinates.
            e.Graphics.DrawImage(
                CursorImage,
                CursorPosition.X - CursorHotSpot.X,
                CursorPosition.Y - CursorHotSpot.Y);
        }
    }

    public static Rectangle GetLetterboxedRect(Size container, Size content)
    {
        // Zero sizes return an empty rectangle, which also avoids dividing by zero in the ratios
        // below.
        if (content.Width == 0 || content.Height == 0 || container.Width == 0 || container.Height == 0)
        {
            return Rectangle.Empty;
        }

        var containerRatio = (double)container.Width / container.Height;
        var contentRatio = (double)content.Width / content.Height;

        int drawnW;
        int drawnH;
        // Content wider than the container fills the width and leaves bars above and below. For
        // example, 1920x1080 in 800x800 draws 800x450 at offset (0, 175).
        if (contentRatio > containerRatio)
        {
            drawnW = container.Width;
            drawnH = (int)(container.Width / contentRatio);
        }
        else
        {
            drawnH = container.Height;
            drawnW = (int)(container.Height * contentRatio);
        }

        // Integer division puts any odd leftover pixel on the right or bottom.
        var offsetX = (container.Width - drawnW) / 2;
        var offsetY = (container.Height - drawnH) / 2;

        return new Rectangle(offsetX, offsetY, drawnW, drawnH);
    }

    // Maps a source-coordinate rect (in the remote screen's pixel space) to the corresponding
    // destination rect inside the letterboxed image, then grows it by a one-pixel border in
    // every direction to cover rounding.
    public static Rectangle MapSourceRectToDestination(
        Size container,
        Size content,
        float sourceX,
        float sourceY,
        float sourceWidth,
        float sourceHeight)
    {
        var letterboxed = GetLetterboxedRect(container, content);
        if (letterboxed.IsEmpty)
        {
            return Rectangle.Empty;
        }

        var scaleX = (double)letterboxed.Width / content.Width;
        var scaleY = (double)letterboxed.Height / content.Height;

        // Floor on the origin and Ceiling on the size make the mapped rectangle always cover the
        // scaled source area before the border is added.
        var destX = letterboxed.X + (int)Math.Floor(sourceX * scaleX) - 1;
        var destY = letterboxed.Y + (int)Math.Floor(sourceY * scaleY) - 1;
        var destWidth = (int)Math.Ceiling(sourceWidth * scaleX) + 2;
        var destHeight = (int)Math.Ceiling(sourceHeight * scaleY) + 2;

        return new Rectangle(destX, destY, destWidth, destHeight);
    }
}
