/*
 * Turns a list of input files into RGB frames for recognition. Each path is validated first. PDFs
 * are rendered page by page and other files are loaded as one image, and RasterSplit then splits
 * each image into parts. Each part becomes an ExpandedFrame with a readable Russian label. The run
 * is all or nothing: the first invalid path, exception or frame count above MaxParts disposes
 * every frame built so far. It then returns an empty list with a message.
 */
using OpenCvSharp;
using RussianDocs.DocumentProcessing.Imaging;

namespace MiveRia.Desktop.Services;

public sealed record ExpandedFrame(string SourceLabel, Image Rgb);

public static class FrameExpand
{
    /// <summary>
    /// The limit is checked only after each whole file, so a single file can push the count past 64
    /// before the run fails.
    /// </summary>
    public const int MaxParts = 64;

    public static (List<ExpandedFrame> Frames, string? Error) ExpandPaths(IReadOnlyList<string> paths)
    {
        List<ExpandedFrame> frames = new();

        foreach (string path in paths)
        {
            // Any failing path aborts the run with an empty list, and frames already taken from
            // earlier files are disposed.
            string? validated = InputPaths.ValidateForRun(path);
            if (validated is not null)
                return (Discard(frames), validated);

            try
            {
                AppendFile(path, frames);
            }
            catch (Exception ex)
            {
                return (
                    Discard(frames),
                    Path.GetFileName(path) + ": " + ex.Message);
            }

            if (frames.Count > MaxParts)
            {
                return (
                    Discard(frames),
                    $"Слишком много кадров (>{MaxParts}). Разбейте загрузку.");
            }
        }

        // Reached when every file yielded no parts, or when the path list is empty.
        if (frames.Count == 0)
            return (new List<ExpandedFrame>(), "Не удалось извлечь ни одного кадра.");

        return (frames, null);
    }

    /// <summary>
    /// Disposes the frames already built and gives the empty list that a failed run returns.
    /// </summary>
    private static List<ExpandedFrame> Discard(List<ExpandedFrame> frames)
    {
        foreach (ExpandedFrame frame in frames)
            frame.Rgb.Dispose();
        return new List<ExpandedFrame>();
    }

    private static void AppendFile(string path, List<ExpandedFrame> frames)
    {
        string file = Path.GetFileName(path);

        if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            // Every page is rendered before splitting starts. Each page Mat is disposed by the
            // using inside the loop, and pages left after a failure by the finally.
            List<Mat> pages = PdfPages.RenderBgrPages(path);
            try
            {
                for (int page = 0; page < pages.Count; page++)
                {
                    using Mat bgr = pages[page];
                    // Page numbers passed on are 1-based.
                    AddSplitParts(frames, bgr, file, page + 1, pages.Count);
                }
            }
            finally
            {
                ImageMat.DisposeAll(pages);
                pages.Clear();
            }

            return;
        }

        using Mat singleBgr = ImageMat.LoadBgr(path);
        // With no page information, labels use only the file name.
        AddSplitParts(frames, singleBgr, file);
    }

    private static void AddSplitParts(
        List<ExpandedFrame> frames,
        Mat bgr,
        string fileName,
        int? pdfPage = null,
        int? pdfTotal = null)
    {
        List<Mat> parts = RasterSplit.SplitRaster(bgr);
        try
        {
            if (parts.Count == 1)
            {
                // A single part gets a page suffix only for a PDF of more than one page, for
                // example "a.pdf, стр. 2/3".
                string label = pdfPage is { } page && pdfTotal is { } total
                    ? total > 1 ? $"{fileName}, стр. {page}/{total}" : fileName
                    : fileName;
                frames.Add(new ExpandedFrame(label, ImageMat.BgrToRgbImage(parts[0])));
                return;
            }

            for (int i = 0; i < parts.Count; i++)
            {
                // For example, the third of four parts from a one-page PDF is labelled "a.pdf,
                // часть 3/4".
                string label = pdfPage is { } page && pdfTotal is { } total
                    ? total > 1
                        ? $"{fileName}, стр. {page}/{total}, часть {i + 1}/{parts.Count}"
                        : $"{fileName}, часть {i + 1}/{parts.Count}"
                    : $"{fileName}, часть {i + 1}/{parts.Count}";
                frames.Add(new ExpandedFrame(label, ImageMat.BgrToRgbImage(parts[i])));
            }
        }
        finally
        {
            // The parts are disposed even on success, because each frame holds its own converted
            // RGB Mat.
            ImageMat.DisposeAll(parts);
        }
    }
}
