using OpenCvSharp;
using QRCoder;
using SkiaSharp;

namespace MiveRia.Desktop.Tests;

/// <summary>
/// Documents as the recognition engine's stand-in reads them: a QR code holding the label and the
/// fields. Images are BGR, as OpenCV writes them.
/// </summary>
internal static class QrDocs
{
    public static string Text(string label, params string[] fields) =>
        string.Join("\n", fields.Prepend(label));

    /// <summary>The QR code alone, at the largest module size that fits in the given side.</summary>
    public static Mat Code(string text, int side = 260)
    {
        using QRCodeGenerator generator = new();
        using QRCodeData data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M, forceUtf8: true);
        byte[] png = new PngByteQRCode(data).GetGraphic(Math.Max(2, side / data.ModuleMatrix.Count));
        return Cv2.ImDecode(png, ImreadModes.Color);
    }

    public static string Save(string dir, string name, Mat image)
    {
        string path = Path.Combine(dir, name);
        Cv2.ImWrite(path, image);
        return path;
    }

    /// <summary>
    /// Four documents on one 1400×1400 sheet in the order left top, left bottom, right top, right
    /// bottom. Each is a dark card with a barcode strip along the sheet's outer edge and its QR
    /// code in the corner next to the sheet's centre, with a white gutter between the cards.
    /// </summary>
    public static Mat Sheet2x2(string leftTop, string leftBottom, string rightTop, string rightBottom)
    {
        Mat sheet = new(1400, 1400, MatType.CV_8UC3, Scalar.All(255));
        string[] texts = [leftTop, leftBottom, rightTop, rightBottom];
        for (int i = 0; i < 4; i++)
        {
            int qx = i / 2, qy = i % 2;
            sheet.Rectangle(new Rect(qx * 700 + 20, qy * 700 + 20, 660, 660), Scalar.All(120), -1);
            int stripTop = qy == 0 ? 40 : 1140;
            for (int x = qx * 700 + 20; x < qx * 700 + 680; x += 20)
                sheet.Rectangle(new Rect(x, stripTop, 10, 220), Scalar.All(0), -1);

            using Mat code = Code(texts[i], 370);
            int left = qx == 0 ? 660 - code.Cols : 740;
            int top = qy == 0 ? 660 - code.Rows : 740;
            code.CopyTo(new Mat(sheet, new Rect(left, top, code.Cols, code.Rows)));
        }

        return sheet;
    }

    /// <summary>A PDF with one A6-sized page per document, its QR code in the middle.</summary>
    public static string SavePdf(string dir, string name, params string[] texts)
    {
        string path = Path.Combine(dir, name);
        using FileStream stream = File.Create(path);
        using SKDocument pdf = SKDocument.CreatePdf(stream);
        foreach (string text in texts)
        {
            using Mat code = Code(text);
            using SKImage image = SKImage.FromEncodedData(code.ImEncode(".png"));
            SKCanvas page = pdf.BeginPage(300, 420);
            page.DrawImage(image, SKRect.Create(50, 110, 200, 200), new SKSamplingOptions(SKFilterMode.Nearest));
            pdf.EndPage();
        }

        pdf.Close();
        return path;
    }
}
