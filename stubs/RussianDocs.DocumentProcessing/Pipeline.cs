// Stand-in for the engine's recognizer (see Imaging.cs). Each document carries a QR code whose text
// is the document label on the first line, such as INTPASSPORT_2014 or STSBACK_2006, then one
// "Name=Value" line per field with the engine's field names; "\n" in a value is a line break, and a
// "Stamp=address" line adds a registration stamp, the last one being the current.
using System.Globalization;
using System.Text.RegularExpressions;
using OpenCvSharp;
using RussianDocs.DocumentProcessing.Imaging;
using RussianDocs.DocumentProcessing.Inference;
using RussianDocs.DocumentProcessing.Modules;
using RussianDocs.DocumentProcessing.ViewModel;

namespace RussianDocs.DocumentProcessing.Pipeline;

public sealed class Recognizer : IDisposable
{
    private const string ModelsRootVariable = "RDOCS_MODELS_ROOT";

    private readonly WeChatQRCode _qr;

    public Recognizer(Device device, int intraOpThreads, OcrTier ocrPipelineTier, bool autoOrient, bool quiet)
    {
        string? root = Environment.GetEnvironmentVariable(ModelsRootVariable);
        if (string.IsNullOrEmpty(root) || !Directory.Exists(Path.Combine(root, "document_processing", "models")))
            throw new DirectoryNotFoundException($"Каталог моделей не найден ({ModelsRootVariable}={root}).");

        // Empty model paths select the built-in detector, which finds more codes than QRCodeDetector.
        _qr = new WeChatQRCode("", "", "", "");
    }

    /// <summary>One Results per QR code in the frame, or one of type "NONE" when there is none.</summary>
    public IEnumerable<Results> RunFrame(Image rgb, RunOptions opt)
    {
        using Mat gray = new();
        Cv2.CvtColor(rgb.Mat, gray, ColorConversionCodes.RGB2GRAY);
        string[] texts = _qr.DetectAndDecode(gray, out _);

        List<Results> results = texts.Select(text => Results.Parse(text, rgb)).ToList();
        if (results.Count == 0)
            results.Add(new Results("NONE", rgb));
        return results;
    }

    /// <summary>The fields as the app saves them; the stand-in puts no canvas in the payload.</summary>
    public static Payload BuildViewModel(Results results, bool includeCanvas) => new()
    {
        DocType = results.DocType,
        Fields = results.Ocr
            .Select(kv => new PayloadField
            {
                Name = kv.Key,
                Value = kv.Value,
                Normalized = results.OcrNormalized.GetValueOrDefault(kv.Key),
            })
            .ToList(),
    };

    public void Dispose() => _qr.Dispose();
}

public sealed record RegistrationStamp(string Address, bool Current);

public sealed class Results : IDisposable
{
    private Image? _canvas;

    internal Results(string docType, Image frame)
    {
        DocType = docType;
        _canvas = Image.Wrap(frame.Mat.Clone());
    }

    public string DocType { get; }

    public Dictionary<string, string> Ocr { get; } = new(StringComparer.Ordinal);

    public Dictionary<string, string> OcrNormalized { get; } = new(StringComparer.Ordinal);

    public List<RegistrationStamp> RegistrationStamps { get; } = new();

    /// <summary>Hands over the frame the document was read from; later calls give null.</summary>
    public Image? TakeCanvas()
    {
        Image? canvas = _canvas;
        _canvas = null;
        return canvas;
    }

    internal static Results Parse(string text, Image frame)
    {
        string[] lines = text.Replace("\r", "").Split('\n');
        Results results = new(lines[0].Trim(), frame);
        List<string> stamps = new();
        foreach (string line in lines.Skip(1))
        {
            int eq = line.IndexOf('=');
            if (eq <= 0)
                continue;

            string name = line[..eq].Trim();
            string value = line[(eq + 1)..].Replace("\\n", "\n").Trim();
            if (name == "Stamp")
            {
                stamps.Add(value);
                continue;
            }

            results.Ocr[name] = value;
            if (name.EndsWith("_date", StringComparison.Ordinal) && Dates.ToDdmmyyyy(value) is { } date)
                results.OcrNormalized[name] = date;
        }

        for (int i = 0; i < stamps.Count; i++)
            results.RegistrationStamps.Add(new RegistrationStamp(stamps[i], i == stamps.Count - 1));
        return results;
    }

    public void Dispose() => _canvas?.Dispose();
}

public static partial class Dates
{
    /// <summary>
    /// A date at the start of the text (day, month, year of 2 or 4 digits, split by dot, slash, dash
    /// or space) as dd.MM.yyyy; null when the text does not start with a valid date.
    /// </summary>
    public static string? ToDdmmyyyy(string? text)
    {
        Match m = LeadingDate().Match(text ?? "");
        if (!m.Success)
            return null;

        int day = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        int month = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        int year = CultureInfo.InvariantCulture.Calendar.ToFourDigitYear(
            int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month))
            return null;

        return new DateTime(year, month, day).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    }

    [GeneratedRegex(@"^\s*(\d{1,2})[./\- ](\d{1,2})[./\- ](\d{4}|\d{2})(?!\d)")]
    private static partial Regex LeadingDate();
}
