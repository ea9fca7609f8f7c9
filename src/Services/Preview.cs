/*
 * Builds frozen WPF bitmaps for display. JPEG, PNG and BMP are decoded by WPF directly. Other
 * formats go through Io.LoadRgb and FromRgbImage, which copy the pixels out of the Mat into a
 * managed array. Freezing lets the results be used from threads other than the one that made them.
 */
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using RussianDocs.DocumentProcessing.Imaging;

namespace MiveRia.Desktop.Services;

public static class Preview
{
    private static readonly HashSet<string> WpfNative = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp",
    };

    public static BitmapSource? FromFile(string path)
    {
        // A missing file gives null, while a file that fails to decode throws.
        if (!File.Exists(path))
            return null;

        string ext = Path.GetExtension(path);
        if (WpfNative.Contains(ext))
            return FromWpfImage(path);

        using Image image = Io.LoadRgb(path);
        return FromRgbImage(image);
    }

    private static BitmapSource FromWpfImage(string path)
    {
        BitmapImage bitmap = new();
        bitmap.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(Path.GetFullPath(path), UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    public static BitmapSource FromRgbImage(Image image)
    {
        Mat mat = image.Mat;
        int width = mat.Cols;
        int height = mat.Rows;
        if (mat.Channels() != 3)
            throw new InvalidOperationException($"Ожидался RGB, каналов: {mat.Channels()}");

        // Rows are packed at 3 bytes per pixel; a width of 101 gives a stride of 303. When the
        // Mat's step differs because rows are padded or the Mat is a sub-view, rows are copied one
        // at a time to drop the gaps.
        int stride = width * 3;
        int matStep = (int)mat.Step();
        byte[] pixels = new byte[stride * height];

        if (matStep == stride)
        {
            Marshal.Copy(mat.Data, pixels, 0, pixels.Length);
        }
        else
        {
            for (int y = 0; y < height; y++)
                Marshal.Copy(mat.Ptr(y), pixels, y * stride, stride);
        }

        // 96 DPI is used on both axes, and Rgb24 matches the channel order of the incoming Image.
        BitmapSource source = BitmapSource.Create(
            width,
            height,
            96,
            96,
            PixelFormats.Rgb24,
            null,
            pixels,
            stride);
        source.Freeze();
        return source;
    }
}
