// Stand-in for the RussianDocs.DocumentProcessing recognition engine, which no package registry
// serves (the real one runs trained models). It holds only the members MiveRia calls and reads each
// document from a QR code printed on it; see Recognizer.
using OpenCvSharp;

namespace RussianDocs.DocumentProcessing.Imaging;

/// <summary>An image whose Mat holds RGB pixels; disposing it disposes the Mat.</summary>
public sealed class Image : IDisposable
{
    private Image(Mat mat) => Mat = mat;

    public Mat Mat { get; }

    /// <summary>Takes ownership of the Mat.</summary>
    public static Image Wrap(Mat mat) => new(mat);

    public void Dispose() => Mat.Dispose();
}

public static class Io
{
    public static Image LoadRgb(string path)
    {
        // Decoded from the bytes, so paths OpenCV's own file reader can't open (non-ASCII on
        // Windows) still load.
        using Mat bgr = Cv2.ImDecode(File.ReadAllBytes(path), ImreadModes.Color);
        if (bgr.Empty())
            throw new InvalidDataException("Не удалось прочитать изображение: " + path);

        Mat rgb = new();
        Cv2.CvtColor(bgr, rgb, ColorConversionCodes.BGR2RGB);
        return Image.Wrap(rgb);
    }
}
