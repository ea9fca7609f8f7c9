/*
 * Converts between the RGB Image type and BGR OpenCV Mats, and disposes lists of Mats. Each
 * conversion writes into a new Mat that the caller then owns.
 */
using OpenCvSharp;
using RussianDocs.DocumentProcessing.Imaging;

namespace MiveRia.Desktop.Services;

internal static class ImageMat
{
    public static Mat LoadBgr(string path)
    {
        using Image loaded = Io.LoadRgb(path);
        // The loaded RGB image is disposed on return, and only the converted copy survives.
        Mat bgr = new();
        Cv2.CvtColor(loaded.Mat, bgr, ColorConversionCodes.RGB2BGR);
        return bgr;
    }

    public static Image BgrToRgbImage(Mat bgr)
    {
        Mat rgb = new();
        Cv2.CvtColor(bgr, rgb, ColorConversionCodes.BGR2RGB);
        return Image.Wrap(rgb);
    }

    public static void DisposeAll(IEnumerable<Mat> mats)
    {
        foreach (Mat mat in mats)
            mat.Dispose();
    }
}
