using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace MiveRia.Desktop.Services.License;

/// <summary>
/// Trial and activation gate for recognition. A key is bound to one computer: it is accepted only
/// when it matches the keyed check of this computer's hardware code.
/// </summary>
public static class LicenseService
{
    /// <summary>Successful recognition runs allowed without a key.</summary>
    internal const int TrialRecognitions = 10;

    private static readonly byte[] KeySecret = Encoding.UTF8.GetBytes("MiveRia.Desktop/activation/v1");

    /// <summary>
    /// Made from facts of this computer (name, OS, processor count), so it stays the same on one
    /// computer and differs between computers. Five groups of four characters, e.g. "1A2B-…".
    /// </summary>
    public static string HardwareCode()
    {
        var facts = string.Join(
            "|",
            Environment.MachineName.ToUpperInvariant(),
            Environment.OSVersion.Platform,
            RuntimeInformation.OSArchitecture,
            Environment.ProcessorCount);
        return Groups(SHA256.HashData(Encoding.UTF8.GetBytes(facts)));
    }

    public static bool IsActive(AppSettings settings) =>
        KeyMatches(settings.ActivationKey, HardwareCode());

    /// <summary>
    /// Stores and saves the key only when it fits this computer; otherwise nothing changes.
    /// </summary>
    public static bool TryActivate(AppSettings settings, string key)
    {
        if (!KeyMatches(key, HardwareCode()))
            return false;

        settings.ActivationKey = key.Trim();
        settings.Save();
        return true;
    }

    public static bool CanRecognize(AppSettings settings) => IsActive(settings) || TrialLeft(settings);

    public static string GateStatus(AppSettings settings)
    {
        if (IsActive(settings))
            return "Лицензия активна.";

        if (TrialLeft(settings))
        {
            var left = TrialRecognitions - settings.TrialRecognitionsUsed;
            return $"Пробный период: осталось распознаваний {left} из {TrialRecognitions}.";
        }

        return "Пробный период закончился. Введите ключ активации: Настройки… → Лицензия…";
    }

    /// <summary>Counts one trial run and saves, unless the licence is active.</summary>
    public static void RecordSuccessfulRecognition(AppSettings settings)
    {
        if (IsActive(settings))
            return;

        settings.TrialRecognitionsUsed++;
        settings.Save();
    }

    /// <summary>A counter below zero, which no run writes, counts as a used-up trial.</summary>
    private static bool TrialLeft(AppSettings settings) =>
        settings.TrialRecognitionsUsed is >= 0 and < TrialRecognitions;

    private static bool KeyMatches(string? key, string hardwareCode)
    {
        if (string.IsNullOrWhiteSpace(key))
            return false;

        var expected = Encoding.ASCII.GetBytes(
            Groups(HMACSHA256.HashData(KeySecret, Encoding.UTF8.GetBytes(hardwareCode))));
        var given = Encoding.UTF8.GetBytes(key.Trim().ToUpperInvariant());
        return CryptographicOperations.FixedTimeEquals(expected, given);
    }

    /// <summary>The first ten bytes as five dash-separated groups of four hex digits.</summary>
    private static string Groups(byte[] hash)
    {
        var hex = Convert.ToHexString(hash, 0, 10);
        return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
    }
}
