/*
 * Locates and opens the licence texts that sit beside the program. ResolvePath looks in the
 * application base directory, then in its parent. If the file is in neither, it still returns the
 * base-directory path, so TryOpen can show that path in its not-found message. Opening goes
 * through the shell, so the system's default handler shows the file, and failures become warning
 * boxes instead of exceptions.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace MiveRia.Desktop.Services;

public static class LegalDocuments
{
    public const string EulaFileName = "Лицензионное_соглашение.txt";
    public const string ThirdPartyFileName = "THIRD_PARTY_LICENSES.txt";

    public static string EulaPath => ResolvePath(EulaFileName);

    public static string ThirdPartyPath => ResolvePath(ThirdPartyFileName);

    public static bool TryOpenEula(Window owner) => TryOpen(EulaFileName, owner);

    public static bool TryOpenThirdParty(Window owner) => TryOpen(ThirdPartyFileName, owner);

    private static string ResolvePath(string fileName)
    {
        // Trimming the trailing separator makes GetDirectoryName below return the real parent
        // rather than the base directory itself.
        string baseDir = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        string path = Path.Combine(baseDir, fileName);
        if (File.Exists(path))
            return path;

        string? parent = Path.GetDirectoryName(baseDir);
        if (!string.IsNullOrEmpty(parent))
        {
            string sibling = Path.Combine(parent, fileName);
            if (File.Exists(sibling))
                return sibling;
        }

        return path;
    }

    /// <summary>
    /// Returns true only when the shell launch did not throw.
    /// </summary>
    private static bool TryOpen(string fileName, Window owner)
    {
        string path = ResolvePath(fileName);
        if (!File.Exists(path))
        {
            MessageBox.Show(
                owner,
                $"Файл «{fileName}» не найден рядом с программой.\n\n{path}",
                "MiveRia",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                owner,
                $"Не удалось открыть «{fileName}».\n\n{ex.Message}",
                "MiveRia",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }
    }
}
