/*
 * Decides by extension, ignoring case, which input files a run accepts, and supplies the matching
 * file-dialog filter.
 */
namespace MiveRia.Desktop.Services;

public static class InputPaths
{
    private static readonly HashSet<string> Supported = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg",
        ".jpeg",
        ".png",
        ".webp",
        ".bmp",
        ".tif",
        ".tiff",
        ".pdf",
    };

    public static bool IsSupportedImage(string path)
    {
        string ext = Path.GetExtension(path);
        return Supported.Contains(ext);
    }

    /// <summary>
    /// Returns null when the path can be used, otherwise a Russian message. Existence is checked
    /// before the extension.
    /// </summary>
    public static string? ValidateForRun(string path)
    {
        if (!File.Exists(path))
            return "Файл не найден.";

        string ext = Path.GetExtension(path);
        if (!Supported.Contains(ext))
            return "Формат файла не поддерживается.";

        return null;
    }

    /// <summary>
    /// The extensions listed here match the Supported set.
    /// </summary>
    public static string OpenFileFilter =>
        "PDF и изображения|*.pdf;*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.tif;*.tiff|Все файлы|*.*";
}
