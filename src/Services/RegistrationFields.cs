/*
 * Fills Registration_address and Registration_date in a passport OCR dictionary, preferring the
 * registration stamp marked current and falling back to the plain Address field. The date is taken
 * from the first line of text that parses as one, with lines that only carry the handwriting
 * marker skipped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RussianDocs.DocumentProcessing.Pipeline;

namespace MiveRia.Desktop.Services;

/// <summary>Passport registration stamp: address + date.</summary>
public static class RegistrationFields
{
    /// <summary>
    /// With a current stamp, the date is sought in the stamp text first and then in the Address
    /// block only if still missing, including a date present before the call.
    /// </summary>
    public static void ApplyToOcr(Results results, IDictionary<string, string> ocr)
    {
        var stamp = results.RegistrationStamps.FirstOrDefault(s => s.Current);
        if (stamp is not null && !string.IsNullOrWhiteSpace(stamp.Address))
        {
            ocr["Registration_address"] = FormatAddressForDisplay(stamp.Address);
            TrySetDate(ocr, stamp.Address);
            if (!ocr.ContainsKey("Registration_date") &&
                ocr.TryGetValue("Address", out var addrBlock) &&
                !string.IsNullOrWhiteSpace(addrBlock))
                TrySetDate(ocr, addrBlock);
            return;
        }

        if (ocr.TryGetValue("Address", out var passportAddr) && !string.IsNullOrWhiteSpace(passportAddr))
        {
            // Fallback joins lines with a bare comma, "a\nb" giving "a,b", unlike the ", " used
            // for stamps.
            ocr["Registration_address"] = passportAddr.Replace('\n', ',').Trim();
            TrySetDate(ocr, passportAddr);
        }
    }

    /// <summary>
    /// Leaves any existing date untouched when nothing parses.
    /// </summary>
    private static void TrySetDate(IDictionary<string, string> ocr, string text)
    {
        var date = ExtractRegistrationDate(text);
        if (!string.IsNullOrWhiteSpace(date))
            ocr["Registration_date"] = date;
    }

    /// <summary>
    /// Joins non-empty trimmed lines with ", "; text made only of blank lines comes back trimmed.
    /// </summary>
    public static string FormatAddressForDisplay(string stampAddress)
    {
        var lines = stampAddress
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length == 0)
            return stampAddress.Trim();

        var sb = new StringBuilder();
        foreach (var line in lines)
        {
            if (sb.Length > 0)
                sb.Append(", ");
            sb.Append(line);
        }

        return sb.ToString();
    }

    public static string? ExtractRegistrationDate(string stampAddress)
    {
        foreach (var raw in stampAddress.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line == "[рукопись]")
                continue;
            var dateCandidate = DateFromStampLine(line);
            if (dateCandidate is not null)
                return dateCandidate;
        }

        return null;
    }

    /// <summary>
    /// Tries the whole line, then the part from the first digit: "label 12.03.2010" is retried as
    /// "12.03.2010". A first digit at index 0 means the whole line was already tried, and -1 means
    /// there are no digits.
    /// </summary>
    private static string? DateFromStampLine(string line)
    {
        var whole = Dates.ToDdmmyyyy(line);
        if (whole is not null)
            return whole;

        var digitStart = -1;
        for (var i = 0; i < line.Length; i++)
        {
            if (char.IsDigit(line[i]))
            {
                digitStart = i;
                break;
            }
        }

        if (digitStart <= 0)
            return null;

        return Dates.ToDdmmyyyy(line[digitStart..]);
    }
}
