/*
 * Renders every page of a PDF to a BGR Mat at 144 DPI, going through SkiaSharp bitmaps and a PNG
 * round trip into OpenCV. Failures surface as InvalidDataException with a Russian message, and the
 * caller owns the returned Mats.
 */
using OpenCvSharp;
using PDFtoImage;
using SkiaSharp;

namespace MiveRia.Desktop.Services;

public static class PdfPages
{
    public const int RenderDpi = 144;

    /// <summary>
    /// Каждая страница PDF в BGR, независимо от числа страниц.
    /// </summary>
    public static List<Mat> RenderBgrPages(string path)
    {
        using FileStream stream = File.OpenRead(path);

        System.Collections.Generic.IEnumerable<SKBitmap> bitmaps;
        try
        {
            // Errors thrown by this call are wrapped with the original kept as the inner
            // exception.
            bitmaps = Conversion.ToImages(
                stream,
                options: new RenderOptions(Dpi: RenderDpi));
        }
        catch (Exception ex)
        {
            throw new InvalidDataException("PDF не открыт: " + ex.Message, ex);
        }

        List<Mat> pages = new();
        try
        {
            foreach (SKBitmap bitmap in bitmaps)
            {
                // Each Skia bitmap is disposed as soon as its Mat exists.
                using (bitmap)
                {
                    pages.Add(BitmapToBgr(bitmap));
                }
            }
        }
        catch
        {
            // Pages already converted are disposed before the failure goes on to the caller.
            ImageMat.DisposeAll(pages);
            throw;
        }

        // A PDF with no pages is an error, not an empty list.
        if (pages.Count == 0)
            throw new InvalidDataException("PDF не содержит страниц.");

        return pages;
    }

    private static Mat BitmapToBgr(SKBitmap bitmap)
    {
        using SKData encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        if (encoded is null)
            throw new InvalidDataException("Не удалось закодировать страницу PDF.");

        byte[] png = encoded.ToArray();
        Mat bgr = Cv2.ImDecode(png, ImreadModes.Color);
        if (bgr.Empty())
        {
            bgr.Dispose();
            throw new InvalidDataException("Не удалось декодировать страницу PDF.");
        }

        return bgr;
    }
}
