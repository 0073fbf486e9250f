/*
 * Copies screen pixels with GDI+ into new 32-bit ARGB bitmaps, either the whole virtual screen or
 * a given rectangle, and encodes images as PNG bytes.
 */
namespace IPSnap;

/// <summary>
/// Skärmbildstagning via GDI+.
/// </summary>
internal static class ScreenshotService
{
    /// <summary>Hela den virtuella skärmen (alla monitorer).</summary>
    public static Bitmap CaptureVirtualScreen()
    {
        var bounds = SystemInformation.VirtualScreen;
        var bmp = new Bitmap(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        // Copying to Point.Empty puts the virtual screen's top-left, which may be negative, at
        // pixel (0,0), the mapping the region overlay depends on.
        g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);
        return bmp;
    }

    /// <summary>Valt rektangel i skärmkoordinater.</summary>
    public static Bitmap CaptureRect(Rectangle screenRect)
    {
        // Math.Max keeps the Bitmap constructor from getting a zero size, while the copy still
        // uses the original size.
        var bmp = new Bitmap(Math.Max(1, screenRect.Width), Math.Max(1, screenRect.Height), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.CopyFromScreen(screenRect.Location, Point.Empty, screenRect.Size, CopyPixelOperation.SourceCopy);
        return bmp;
    }

    /// <summary>Serialiserar bilden till PNG-bytes.</summary>
    public static byte[] ToPngBytes(Image img)
    {
        using var ms = new System.IO.MemoryStream();
        img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        // ToArray returns the written bytes as a separate array that stays valid after the stream
        // is disposed.
        return ms.ToArray();
    }
}
