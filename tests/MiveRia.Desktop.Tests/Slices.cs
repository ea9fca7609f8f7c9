/*
 * Builds test inputs in the shapes the app produces: document slices from "Name=Value" text, a
 * settings file in Save's folder, and expected multi-line text.
 */
using MiveRia.Desktop.Services;

namespace MiveRia.Desktop.Tests;

internal static class Slices
{
    /// <summary>A recognised document as RunBatchCore makes it, from "Name=Value" fields.</summary>
    public static DocSlice Of(string docType, params string[] fields)
    {
        // Splitting with a limit of 2 keeps any further '=' inside the value; a repeated field
        // name makes ToDictionary throw.
        var ocr = fields.Select(f => f.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
        string title = CargoFields.SummaryKind(docType) == SummaryDocKind.Sts
            ? CargoFields.StsFrontTitleRu(ocr, 1)
            : CargoFields.DocTypeRussian(docType);
        return new DocSlice(Guid.NewGuid().ToString("N"), docType, $"scan.png — {title}", title, ocr, [], []);
    }

    /// <summary>Writes the settings file as AppSettings.Save would place it.</summary>
    public static void WriteSettings(string json)
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MiveRia.Desktop");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "settings.json"), json);
    }

    /// <summary>
    /// Lines are joined with Environment.NewLine, so the expected text uses the platform's line
    /// break.
    /// </summary>
    public static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines);
}
