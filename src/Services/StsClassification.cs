using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace MiveRia.Desktop.Services;

/// <summary>
/// STS block classification: trailer vs tractor, repeat numbering,
/// and licence-number normalization for front ↔ back matching.
/// </summary>
public static class StsClassification
{
    /// <summary>
    /// Matches a category starting with a Latin "O" followed by 1–4.
    /// </summary>
    private static readonly Regex TrailerCategory = new("^O[1-4]", RegexOptions.IgnoreCase);

    /// <summary>Russian/Latin plate: two letters followed by digits.</summary>
    private static readonly Regex TrailerPlate = new(
        @"^[АВЕКМНОРСТУХABEKMHOPCTYX]{2}\d{6,}",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Checks run in this order: plate, then vehicle type text, then category. Anything that
    /// matches none of them, including an empty dictionary, counts as a tractor.
    /// </summary>
    public static StsVehicleRole Role(IReadOnlyDictionary<string, string> ocr)
    {
        var plate = NormalizePlate(ocr.GetValueOrDefault("Reg_number"));
        if (TrailerPlate.IsMatch(plate))
            return StsVehicleRole.Trailer;

        var type = ocr.GetValueOrDefault("Vehicle_type");
        if (!string.IsNullOrWhiteSpace(type))
        {
            var lower = type.ToLowerInvariant();
            if (lower.Contains("прицеп", StringComparison.Ordinal) ||
                lower.Contains("полуприцеп", StringComparison.Ordinal))
                return StsVehicleRole.Trailer;
        }

        var cat = ocr.GetValueOrDefault("Vehicle_category");
        if (!string.IsNullOrWhiteSpace(cat) &&
            TrailerCategory.IsMatch(cat.Trim()))
            return StsVehicleRole.Trailer;

        return StsVehicleRole.Tractor;
    }

    /// <summary>Canonical licence-number key shared by the front and the back of an STS.</summary>
    public static string NormalizeLicenceNumber(string? raw) => NormalizePlate(raw);

    /// <summary>
    /// Keeps only digits, A–Z, А–Я and Ё after upper-casing, e.g. "ав 1234-77" becomes "АВ123477".
    /// Latin and Cyrillic lookalikes stay distinct, so keys match only when written in the same
    /// script.
    /// </summary>
    internal static string NormalizePlate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";

        var sb = new StringBuilder(raw.Length);
        var upper = raw.Trim().ToUpperInvariant();
        foreach (var c in upper)
        {
            // OCR may serialize Cyrillic slots as Latin lookalikes; keep both.
            if (c is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'А' and <= 'Я' or 'Ё')
                sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// An index of 0 or 1 gives the plain title; 3 gives "СТС прицепа (3)".
    /// </summary>
    public static string BlockTitle(StsVehicleRole role, int duplicateIndex)
    {
        var baseTitle = role == StsVehicleRole.Trailer ? "СТС прицепа" : "СТС тягача";
        if (duplicateIndex <= 1)
            return baseTitle;
        return $"{baseTitle} ({duplicateIndex})";
    }
}
