/*
 * Splits one BGR scan into separate document images, trying three strategies in a fixed order and
 * returning the first that applies. A central dip in both row and column variance, plus strong
 * horizontal edges at mid-height, cuts the image into quadrants. A white page holding one to four
 * large, document-shaped blobs yields padded crops of them. Otherwise aspect ratio and a
 * low-variance central gutter choose a left/right or top/bottom halving, or a single copy. Every
 * returned Mat is a fresh clone owned by the caller; the input is only read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace MiveRia.Desktop.Services;

/// Раздельный скан документов: сначала «четыре документа в 2×2», затем документы на белом поле,
/// иначе — обычное лево/право или верх/низ.
public static class RasterSplit
{
    public const double SplitRatio = 1.2;
    public const int RasterLandscapeMinHeight = 1600;
    public const double RasterWideRatio = 1.7;
    public const double RasterPortraitRatio = 1.36;
    /// <summary>
    /// Gray level (0–255) the median border pixel must reach for the scan to count as a white page.
    /// </summary>
    public const int WhitePageBorder = 242;
    /// <summary>
    /// These area limits are fractions of the whole image area; a lone blob at or above
    /// DocBlobSkipCropFrac is left uncropped.
    /// </summary>
    public const double DocBlobMinFrac = 0.06;
    public const double DocBlobMaxFrac = 0.85;
    public const double DocBlobSkipCropFrac = 0.7;
    /// <summary>
    /// Width-to-height bounds for a blob to count as a document.
    /// </summary>
    public const double DocBlobMinAspect = 0.45;
    public const double DocBlobMaxAspect = 2.2;
    /// <summary>
    /// Pixels of padding around each crop; also the shortest profile the gutter tests accept.
    /// </summary>
    public const int DocCropPad = 16;
    public const double DocCropOutsideInkMax = 0.02;
    public const double RasterGridPortraitSkip = 1.12;
    /// <summary>
    /// RasterGutterStdMax is the minimum mean side variance for a gutter; RasterGutterEdgeMin is
    /// the center-to-sides edge ratio a 2x2 grid must exceed.
    /// </summary>
    public const double RasterGutterStdMax = 1.0;
    public const double RasterGutterEdgeMin = 1.25;

    /// <summary>
    /// Returns an empty list for null or empty input; otherwise each step returns as soon as it
    /// matches, so the grid test takes priority over white-page crops.
    /// </summary>
    public static List<Mat> SplitRaster(Mat bgr)
    {
        if (bgr == null || bgr.Empty())
            return [];

        if (LooksLikeGrid2x2(bgr))
            return FourQuadrants(bgr);

        List<Mat>? documentCrops = CropsFromWhitePage(bgr);
        if (documentCrops != null)
            return documentCrops;

        return SplitGeometry(bgr);
    }

    /// <summary>
    /// Example: a 3400x1800 scan exceeds 1800*1.7=3060 and is halved left/right with no gutter
    /// test; 2400x1800 exceeds 2160 with height 1600 or more, so it is halved only if a vertical
    /// gutter is found; a 1000x1400 portrait exceeds 1360 and needs a horizontal gutter.
    /// </summary>
    private static List<Mat> SplitGeometry(Mat bgr)
    {
        int h = bgr.Rows;
        int w = bgr.Cols;

        if (w > h * RasterWideRatio)
            return LeftRight(bgr);
        if (w > h * SplitRatio && h >= RasterLandscapeMinHeight && HasVerticalGutter(bgr))
            return LeftRight(bgr);
        if (h > w * RasterPortraitRatio && HasHorizontalGutter(bgr))
            return TopBottom(bgr);

        return [bgr.Clone()];
    }

    /// <summary>
    /// One standard deviation per row, so a gutter here is a band of flat rows at mid-height.
    /// </summary>
    private static bool HasHorizontalGutter(Mat bgr)
    {
        using var gray = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
        return ProfileHasGutter(StdAlongAxis1(gray));
    }

    /// <summary>
    /// One value per column, so this looks for a flat vertical band at mid-width.
    /// </summary>
    private static bool HasVerticalGutter(Mat bgr)
    {
        using var gray = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
        return ProfileHasGutter(StdAlongAxis0(gray));
    }

    /// <summary>
    /// Needs at least 16 entries; the outer fifths must average a deviation of 1.0 or more so a
    /// blank image is not read as a gutter, and the center must be lower than the sides. For k=100
    /// the sides are indices 0–19 and 80–99.
    /// </summary>
    private static bool ProfileHasGutter(float[] profile)
    {
        int k = profile.Length;
        if (k < DocCropPad) return false;

        int fifth = k / 5;
        float sideMean = 0; int sideCount = 0;
        for (int i = 0; i < fifth; i++) { sideMean += profile[i]; sideCount++; }
        for (int i = k - fifth; i < k; i++) { sideMean += profile[i]; sideCount++; }
        sideMean /= Math.Max(1, sideCount);
        if (sideMean < RasterGutterStdMax) return false;

        return CenterVsSides(profile) < 1.0;
    }

    /// <summary>
    /// Population standard deviation of each column (divides by the row count), read pixel by
    /// pixel.
    /// </summary>
    private static float[] StdAlongAxis0(Mat gray)
    {
        int rows = gray.Rows, cols = gray.Cols;
        var stds = new float[cols];
        for (int x = 0; x < cols; x++)
        {
            double sum = 0;
            for (int y = 0; y < rows; y++) sum += gray.At<byte>(y, x);
            double mean = sum / rows;
            double sq = 0;
            for (int y = 0; y < rows; y++) { double d = gray.At<byte>(y, x) - mean; sq += d * d; }
            stds[x] = (float)Math.Sqrt(sq / rows);
        }
        return stds;
    }

    private static float[] StdAlongAxis1(Mat gray)
    {
        int rows = gray.Rows, cols = gray.Cols;
        var stds = new float[rows];
        for (int y = 0; y < rows; y++)
        {
            double sum = 0;
            for (int x = 0; x < cols; x++) sum += gray.At<byte>(y, x);
            double mean = sum / cols;
            double sq = 0;
            for (int x = 0; x < cols; x++) { double d = gray.At<byte>(y, x) - mean; sq += d * d; }
            stds[y] = (float)Math.Sqrt(sq / cols);
        }
        return stds;
    }

    /// <summary>
    /// Border strip width is max(4, shorter side/30), e.g. 66 pixels for a 3000x2000 scan; corner
    /// pixels are added twice. The upper median of all strip pixels must be at least 242.
    /// </summary>
    private static bool IsWhitePage(Mat bgr)
    {
        using var gray = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
        int rows = gray.Rows, cols = gray.Cols;
        int b = Math.Max(4, Math.Min(rows, cols) / 30);

        var border = new List<byte>();
        for (int y = 0; y < b; y++)
            for (int x = 0; x < cols; x++) border.Add(gray.At<byte>(y, x));
        for (int y = rows - b; y < rows; y++)
            for (int x = 0; x < cols; x++) border.Add(gray.At<byte>(y, x));
        for (int y = 0; y < rows; y++)
        {
            for (int x = 0; x < b; x++) border.Add(gray.At<byte>(y, x));
            for (int x = cols - b; x < cols; x++) border.Add(gray.At<byte>(y, x));
        }
        border.Sort();
        return border[border.Count / 2] >= WhitePageBorder;
    }

    /// <summary>
    /// Null means this strategy does not apply and SplitRaster falls through to SplitGeometry. A
    /// single blob covering 70% or more of the image, or with over 2% dark pixels outside its
    /// padded box, is rejected; more than four blobs also fall through.
    /// </summary>
    private static List<Mat>? CropsFromWhitePage(Mat bgr)
    {
        if (!IsWhitePage(bgr))
            return null;

        var boxes = DocumentBoxesOnWhite(bgr);
        if (boxes.Count == 0)
            return null;

        int rows = bgr.Rows, cols = bgr.Cols;
        double total = rows * cols;

        if (boxes.Count == 1)
        {
            var box = boxes[0];
            if ((double)box.W * box.H >= DocBlobSkipCropFrac * total)
                return null;
            if (InkFractionOutside(bgr, box) > DocCropOutsideInkMax)
                return null;
            return [CropBox(bgr, box)];
        }

        if (boxes.Count > 4)
            return null;

        return ReadingOrder(boxes).Select(b => CropBox(bgr, b)).ToList();
    }

    /// <summary>
    /// The paper tone is the median of the same border strips IsWhitePage samples; pixels more than
    /// 22 gray levels away from it are marked.
    /// </summary>
    private static List<(int X, int Y, int W, int H)> DocumentBoxesOnWhite(Mat bgr)
    {
        using var gray = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
        int rows = gray.Rows, cols = gray.Cols;
        double total = rows * cols;

        int b = Math.Max(4, Math.Min(rows, cols) / 30);
        var border = new List<float>();
        for (int y = 0; y < b; y++)
            for (int x = 0; x < cols; x++) border.Add(gray.At<byte>(y, x));
        for (int y = rows - b; y < rows; y++)
            for (int x = 0; x < cols; x++) border.Add(gray.At<byte>(y, x));
        for (int y = 0; y < rows; y++)
        {
            for (int x = 0; x < b; x++) border.Add(gray.At<byte>(y, x));
            for (int x = cols - b; x < cols; x++) border.Add(gray.At<byte>(y, x));
        }
        border.Sort();
        float paper = border[border.Count / 2];

        using var mask = new Mat(rows, cols, MatType.CV_8UC1);
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < cols; x++)
            {
                float v = gray.At<byte>(y, x);
                mask.Set(y, x, (byte)(Math.Abs(v - paper) > 22f ? 255 : 0));
            }

        // Closing with a square kernel of max(7, shorter side/60), 33 for a 2000-pixel side,
        // merges text into solid blobs; opening then removes specks smaller than the kernel.
        int k = Math.Max(7, Math.Min(rows, cols) / 60);
        using var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(k, k));
        Cv2.MorphologyEx(mask, mask, MorphTypes.Close, kernel);
        Cv2.MorphologyEx(mask, mask, MorphTypes.Open, kernel);

        // External contours only, so content nested inside a document does not produce extra
        // boxes.
        Cv2.FindContours(mask, out var contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
        var boxes = new List<(int X, int Y, int W, int H)>();
        foreach (var contour in contours)
        {
            var rect = Cv2.BoundingRect(contour);
            double area = rect.Width * rect.Height;
            if (area < DocBlobMinFrac * total || area > DocBlobMaxFrac * total)
                continue;
            double aspect = (double)rect.Width / Math.Max(rect.Height, 1);
            if (aspect < DocBlobMinAspect || aspect > DocBlobMaxAspect)
                continue;
            boxes.Add((rect.X, rect.Y, rect.Width, rect.Height));
        }

        // With several candidates, any below a third of the largest area is dropped: a largest of
        // 900000 keeps boxes of 300000 or more.
        if (boxes.Count >= 2)
        {
            int largest = boxes.Max(b => b.W * b.H);
            boxes = boxes.Where(b => b.W * b.H * 3 >= largest).ToList();
        }
        return boxes;
    }

    /// <summary>
    /// Counts pixels outside the padded box with gray below 240; returns 0 when the padded box
    /// covers the whole image.
    /// </summary>
    private static double InkFractionOutside(Mat bgr, (int X, int Y, int W, int H) box)
    {
        using var gray = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
        int rows = gray.Rows, cols = gray.Cols;
        int x0 = Math.Max(0, box.X - DocCropPad), y0 = Math.Max(0, box.Y - DocCropPad);
        int x1 = Math.Min(cols, box.X + box.W + DocCropPad), y1 = Math.Min(rows, box.Y + box.H + DocCropPad);

        int total = 0, ink = 0;
        for (int y = 0; y < rows; y++)
            for (int x = 0; x < cols; x++)
            {
                if (x >= x0 && x < x1 && y >= y0 && y < y1) continue;
                total++;
                if (gray.At<byte>(y, x) < 240) ink++;
            }
        return total == 0 ? 0d : (double)ink / total;
    }

    private static Mat CropBox(Mat bgr, (int X, int Y, int W, int H) box)
    {
        int rows = bgr.Rows, cols = bgr.Cols;
        int x0 = Math.Max(0, box.X - DocCropPad), y0 = Math.Max(0, box.Y - DocCropPad);
        int x1 = Math.Min(cols, box.X + box.W + DocCropPad), y1 = Math.Min(rows, box.Y + box.H + DocCropPad);
        // The ROI shares memory with the input; the clone makes the crop independent so the header
        // can be disposed.
        using var region = new Mat(bgr, new Rect(x0, y0, x1 - x0, y1 - y0));
        return region.Clone();
    }

    /// <summary>
    /// Two boxes go left to right when their horizontal offset is at least their vertical offset,
    /// otherwise top to bottom. Three or four are grouped into bands of 0.6x the median height,
    /// sorted by band, then X: with heights of 1000 the band is 600, so Y=50 and Y=1100 fall in
    /// bands 0 and 1.
    /// </summary>
    private static List<(int X, int Y, int W, int H)> ReadingOrder(
        List<(int X, int Y, int W, int H)> boxes)
    {
        if (boxes.Count == 2)
        {
            var (a, b) = (boxes[0], boxes[1]);
            if (Math.Abs(a.X - b.X) >= Math.Abs(a.Y - b.Y))
                return boxes.OrderBy(b => b.X).ToList();
            return boxes.OrderBy(b => b.Y).ToList();
        }
        double rowH = Math.Max(Median(boxes.Select(b => (double)b.H).ToList()) * 0.6, 1);
        return boxes.OrderBy(b => ((int)(b.Y / rowH), b.X)).ToList();
    }

    /// <summary>
    /// Returns the upper middle element for even counts and sorts the passed list in place.
    /// </summary>
    private static double Median(List<double> values)
    {
        if (values.Count == 0) return 0;
        values.Sort();
        return values[values.Count / 2];
    }

    /// <summary>
    /// For odd widths the extra column goes to the right half; TopBottom likewise gives the extra
    /// row to the bottom.
    /// </summary>
    private static List<Mat> LeftRight(Mat bgr)
    {
        int mid = bgr.Cols / 2;
        using var left = new Mat(bgr, new Rect(0, 0, mid, bgr.Rows));
        using var right = new Mat(bgr, new Rect(mid, 0, bgr.Cols - mid, bgr.Rows));
        return [left.Clone(), right.Clone()];
    }

    private static List<Mat> TopBottom(Mat bgr)
    {
        int mid = bgr.Rows / 2;
        using var top = new Mat(bgr, new Rect(0, 0, bgr.Cols, mid));
        using var bottom = new Mat(bgr, new Rect(0, mid, bgr.Cols, bgr.Rows - mid));
        return [top.Clone(), bottom.Clone()];
    }

    /// <summary>
    /// Order is top-left, bottom-left, top-right, bottom-right; the intermediate halves are
    /// disposed after being split.
    /// </summary>
    private static List<Mat> FourQuadrants(Mat bgr)
    {
        var halves = LeftRight(bgr);
        using var left = halves[0];
        using var right = halves[1];
        var leftRows = TopBottom(left);
        var rightRows = TopBottom(right);
        return [leftRows[0], leftRows[1], rightRows[0], rightRows[1]];
    }

    /// <summary>
    /// Needs a shorter side of at least 400 and rejects images taller than 1.12x their width. Both
    /// variance profiles must dip at the center, then the mean absolute vertical Sobel gradient per
    /// row must be more than 1.25x higher at mid-height than on the sides.
    /// </summary>
    private static bool LooksLikeGrid2x2(Mat bgr)
    {
        int rows = bgr.Rows, cols = bgr.Cols;
        if (Math.Min(rows, cols) < 400) return false;
        if (rows > cols * RasterGridPortraitSkip) return false;
        using var gray = new Mat();
        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);

        var stdCols = StdAlongAxis0(gray);
        var stdRows = StdAlongAxis1(gray);
        if (CenterVsSides(stdCols) >= 1.0) return false;
        if (CenterVsSides(stdRows) >= 1.0) return false;

        using var f32 = new Mat();
        gray.ConvertTo(f32, MatType.CV_32FC1);
        using var gy = new Mat();
        using var gyAbs = new Mat();
        Cv2.Sobel(f32, gy, MatType.CV_32FC1, 0, 1, 3, 1, 0, BorderTypes.Default);
        // Absdiff against zero takes the absolute value of the signed gradient.
        Cv2.Absdiff(gy, Scalar.All(0), gyAbs);

        var rowEdge = MeanAlongAxis1(gyAbs);
        if (CenterVsSides(rowEdge) <= RasterGutterEdgeMin) return false;
        return true;
    }

    private static float[] MeanAlongAxis1(Mat grayF)
    {
        int rows = grayF.Rows, cols = grayF.Cols;
        var means = new float[rows];
        for (int y = 0; y < rows; y++)
        {
            double sum = 0;
            for (int x = 0; x < cols; x++) sum += grayF.At<float>(y, x);
            means[y] = (float)(sum / cols);
        }
        return means;
    }

    /// <summary>
    /// Mean of the central 2*margin entries over the mean of the outer fifths; for k=2000, margin
    /// is 50, the center is indices 950–1049 and each side holds 400. Profiles shorter than 16
    /// return 1.0, which every caller reads as no gutter or no grid. The 1e-6 keeps a zero side
    /// mean from dividing by zero.
    /// </summary>
    private static double CenterVsSides(float[] profile)
    {
        int k = profile.Length;
        if (k < DocCropPad) return 1.0;
        int margin = Math.Max(4, k / 40);
        int c = k / 2;
        double center = 0;
        for (int i = c - margin; i < c + margin; i++) center += profile[i];
        center /= Math.Max(1, 2 * margin);

        int frac = k / 5;
        double sides = 0; int sideCount = 0;
        for (int i = 0; i < frac; i++) { sides += profile[i]; sideCount++; }
        for (int i = k - frac; i < k; i++) { sides += profile[i]; sideCount++; }
        sides /= Math.Max(1, sideCount);
        return center / (sides + 1e-6);
    }
}
