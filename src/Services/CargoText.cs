/*
 * Builds a Russian plain-text summary of recognized document fields and writes text to the Windows
 * clipboard. Build derives the section order from the enabled field ids in the settings. Each
 * Append method then picks slices by summary kind and writes "label: value" lines for the enabled
 * fields, in settings order, ending each section with a blank line. Every field value goes through
 * Get, which prefers the normalized value over the raw OCR text. ClipboardText copies a string to
 * the clipboard as UTF-16 through Win32 global memory, retrying while another process holds the
 * clipboard open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Interop;

namespace MiveRia.Desktop.Services;

/// <summary>
/// One recognized document. Ocr and Normalized map field names to text, and Get reads Normalized
/// first and falls back to Ocr. TitleRu is used as the block heading for the back side of a vehicle
/// registration certificate.
/// </summary>
public sealed record DocSlice(
    string DocId,
    string DocType,
    string Source,
    string TitleRu,
    Dictionary<string, string> Ocr,
    Dictionary<string, string> Normalized,
    Dictionary<string, double?> Conf);

public static partial class CargoText
{
    /// <summary>
    /// Each section appears once, at the position of its first enabled id. For example, if the
    /// enabled ids map to sections dl, passport, dl, the output is the dl section and then the
    /// passport section. Section keys not listed in the switch produce nothing. A null settings
    /// argument falls back to a default AppSettings.
    /// </summary>
    public static string Build(IReadOnlyList<DocSlice> slices, AppSettings? settings = null)
    {
        settings ??= new AppSettings();
        var order = settings.OrderedEnabledIds();
        var sections = new List<string>();
        var sectionSeen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in order)
        {
            var section = SummaryLineCatalog.SectionKey(id);
            if (sectionSeen.Add(section))
                sections.Add(section);
        }

        var sb = new StringBuilder();

        foreach (var section in sections)
        {
            switch (section)
            {
                case "driver":
                    AppendDriver(sb, slices);
                    break;
                case "birth":
                    AppendBirthDate(sb, slices);
                    break;
                case "passport":
                    AppendPassport(sb, slices, order);
                    break;
                case "registration":
                    AppendRegistration(sb, slices, order);
                    break;
                case "dl":
                    AppendDl(sb, slices, order);
                    break;
                case "sts":
                    AppendSts(sb, slices, order);
                    break;
                case "stsback":
                    AppendStsBack(sb, slices, order);
                    break;
            }
        }

        // Every section ends with a blank line, so TrimEnd removes the trailing one left by the
        // last section.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// SlicesOf yields all passport slices before the driver licence ones, then the back-side ones.
    /// The first slice with any name part wins, and only one line is written.
    /// </summary>
    private static void AppendDriver(StringBuilder sb, IReadOnlyList<DocSlice> slices)
    {
        foreach (var slice in SlicesOf(
            slices,
            SummaryDocKind.Passport,
            SummaryDocKind.Dl,
            SummaryDocKind.StsBack))
        {
            var fio = JoinFio(slice);
            if (!string.IsNullOrWhiteSpace(fio))
            {
                sb.AppendLine($"Ф.И.О.: {fio}");
                sb.AppendLine();
                return;
            }
        }
    }

    /// <summary>
    /// Same first-match rule as the name: a passport birth date takes precedence over a driver
    /// licence one.
    /// </summary>
    private static void AppendBirthDate(StringBuilder sb, IReadOnlyList<DocSlice> slices)
    {
        foreach (var slice in SlicesOf(slices, SummaryDocKind.Passport, SummaryDocKind.Dl))
        {
            var birth = Get(slice, "Birth_date");
            if (!string.IsNullOrWhiteSpace(birth))
            {
                sb.AppendLine($"Дата рождения: {birth}");
                sb.AppendLine();
                return;
            }
        }
    }

    /// <summary>
    /// Number, issuer and date come from the first passport slice only. Sex is searched across all
    /// passport slices through GetPassportSex. The trailing blank line is written only if at least
    /// one line was produced.
    /// </summary>
    private static void AppendPassport(
        StringBuilder sb,
        IReadOnlyList<DocSlice> slices,
        IReadOnlyList<string> enabledOrder)
    {
        var passport = SlicesOf(slices, SummaryDocKind.Passport).FirstOrDefault();
        if (passport == null) return;
        var any = false;
        // Walking the whole enabled order and ignoring foreign ids keeps the user's field order
        // inside the section.
        foreach (var f in enabledOrder)
        {
            switch (f)
            {
                case "passport_number":
                    any |= TryLine(sb, "Паспорт", Get(passport, "Licence_number"));
                    break;
                case "passport_issued_by":
                    any |= AppendIssuedBy(sb, passport);
                    break;
                case "passport_issue_date":
                    any |= TryLine(sb, "Когда выдан", Get(passport, "Issue_date"));
                    break;
                case "passport_sex":
                    any |= TryLine(sb, "Пол", FormatPassportSex(GetPassportSex(slices)));
                    break;
            }
        }
        if (any) sb.AppendLine();
    }

    private static void AppendRegistration(
        StringBuilder sb,
        IReadOnlyList<DocSlice> slices,
        IReadOnlyList<string> enabledOrder)
    {
        // Only the first slice of the registration-page kind is used.
        var reg = SlicesOf(slices, SummaryDocKind.PassportAddr).FirstOrDefault();
        if (reg == null) return;
        var any = false;
        foreach (var f in enabledOrder)
        {
            switch (f)
            {
                case "passport_reg_address":
                    any |= TryLine(sb, "Адрес регистрации", Get(reg, "Registration_address"));
                    break;
                case "passport_reg_date":
                    any |= TryLine(sb, "Дата регистрации", Get(reg, "Registration_date"));
                    break;
            }
        }
        if (any) sb.AppendLine();
    }

    /// <summary>
    /// Returns the first non-blank Sex_ru value over the passport slices, or null when none has
    /// one.
    /// </summary>
    private static string? GetPassportSex(IReadOnlyList<DocSlice> slices)
    {
        foreach (var slice in SlicesOf(slices, SummaryDocKind.Passport))
        {
            var sex = Get(slice, "Sex_ru");
            if (!string.IsNullOrWhiteSpace(sex))
                return sex;
        }

        return null;
    }

    /// <summary>
    /// Returns null for unrecognized input, so TryLine then writes nothing.
    /// </summary>
    private static string? FormatPassportSex(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // Example: "муж." trims and uppercases to "МУЖ.", loses the dot to become "МУЖ", matches
        // the prefix check and yields "Муж.". Latin M and F are accepted as exact values.
        var s = raw.Trim().ToUpperInvariant().Replace(".", "", StringComparison.Ordinal);
        if (s is "М" or "M" || s.StartsWith("МУЖ", StringComparison.Ordinal))
            return "Муж.";
        if (s is "Ж" or "F" || s.StartsWith("ЖЕН", StringComparison.Ordinal))
            return "Жен.";
        // Fallback for noisy OCR. Text containing a Cyrillic М but no Ж counts as male. Any text
        // containing Ж, including text that holds both letters, counts as female.
        if (s.Contains('М') && !s.Contains('Ж'))
            return "Муж.";
        if (s.Contains('Ж'))
            return "Жен.";
        return null;
    }

    /// <summary>
    /// Writes one of three shapes depending on which of organization and code are present. It
    /// returns false, and writes nothing, when both are blank.
    /// </summary>
    private static bool AppendIssuedBy(StringBuilder sb, DocSlice p)
    {
        var org = Get(p, "Issue_organization_ru");
        var code = Get(p, "Issue_organisation_code");
        if (!string.IsNullOrWhiteSpace(org) && !string.IsNullOrWhiteSpace(code))
        {
            sb.AppendLine($"Кем выдан: {org}, код подразделения {code}");
            return true;
        }
        if (!string.IsNullOrWhiteSpace(org))
        {
            sb.AppendLine($"Кем выдан: {org}");
            return true;
        }
        if (!string.IsNullOrWhiteSpace(code))
        {
            sb.AppendLine($"Кем выдан: код подразделения {code}");
            return true;
        }
        return false;
    }

    private static void AppendDl(
        StringBuilder sb,
        IReadOnlyList<DocSlice> slices,
        IReadOnlyList<string> enabledOrder)
    {
        // Only the first driver licence slice is used.
        var dl = SlicesOf(slices, SummaryDocKind.Dl).FirstOrDefault();
        if (dl == null) return;
        var any = false;
        foreach (var f in enabledOrder)
        {
            switch (f)
            {
                case "dl_number":
                    any |= TryLine(sb, "ВУ", Get(dl, "Licence_number"));
                    break;
                case "dl_issue_date":
                    any |= TryLine(sb, "Дата выдачи ВУ", Get(dl, "Issue_date"));
                    break;
                case "dl_expiry":
                    any |= TryLine(sb, "Действительно до", Get(dl, "Expiration_date"));
                    break;
                case "dl_class":
                    any |= TryLine(sb, "Категории ВУ (п. 9)", Get(dl, "Driver_class"));
                    break;
            }
        }
        if (any) sb.AppendLine();
    }

    /// <summary>
    /// Unlike the other sections, this writes every certificate slice as its own titled block.
    /// Blocks are numbered per vehicle role: two slices of one role and one of another get indices
    /// 1, 2 and 1. A slice whose body turns out empty has still taken its index.
    /// </summary>
    private static void AppendSts(
        StringBuilder sb,
        IReadOnlyList<DocSlice> slices,
        IReadOnlyList<string> enabledOrder)
    {
        // The back-side ids begin with "stsback_", not "sts_", so they are excluded here. If no
        // front-side id is enabled, the method returns before any slice is classified.
        var stsFields = enabledOrder.Where(id => id.StartsWith("sts_", StringComparison.Ordinal)).ToList();
        if (stsFields.Count == 0) return;

        var list = SlicesOf(slices, SummaryDocKind.Sts).ToList();
        var counters = new Dictionary<StsVehicleRole, int>();
        foreach (var sts in list)
        {
            var role = StsClassification.Role(sts.Ocr);
            counters.TryGetValue(role, out var idx0);
            var idx = idx0 + 1;
            counters[role] = idx;

            var body = new StringBuilder();
            foreach (var f in stsFields)
            {
                switch (f)
                {
                    case "sts_number":
                        TryLine(body, "Номер СТС", Get(sts, "Licence_number"));
                        break;
                    case "sts_plate":
                        TryLine(body, "Госномер", Get(sts, "Reg_number"));
                        break;
                    case "sts_make":
                        TryLine(body, "Марка", Get(sts, "Vehicle_make_ru"));
                        break;
                    case "sts_make_en":
                        TryLine(body, "Марка (лат.)", Get(sts, "Vehicle_make_en"));
                        break;
                    case "sts_vin":
                        TryLine(body, "VIN", Get(sts, "VIN"));
                        break;
                    case "sts_type":
                        TryLine(body, "Тип ТС / прицепа", Get(sts, "Vehicle_type"));
                        break;
                    case "sts_category":
                        TryLine(body, "Категория ТС", Get(sts, "Vehicle_category"));
                        break;
                    case "sts_max_mass":
                        // Mass values pass through CargoFields.DigitsOnly before printing.
                        TryLine(body, "Технически допустимая макс масса, кг",
                            CargoFields.DigitsOnly(Get(sts, "Max_mass")));
                        break;
                    case "sts_curb_mass":
                        TryLine(body, "Масса в снаряженном состоянии, кг",
                            CargoFields.DigitsOnly(Get(sts, "Curb_mass")));
                        break;
                    case "sts_reg_date":
                        TryLine(body, "Дата регистрации", Get(sts, "Issue_date"));
                        break;
                }
            }

            // A slice with no enabled non-blank field gets no heading and no blank line.
            if (body.Length == 0) continue;
            sb.AppendLine($"{StsClassification.BlockTitle(role, idx)}:");
            sb.Append(body);
            sb.AppendLine();
        }
    }

    /// <summary>
    /// Every back-side slice becomes its own block under its TitleRu heading. Slices with no
    /// printable field are skipped.
    /// </summary>
    private static void AppendStsBack(
        StringBuilder sb,
        IReadOnlyList<DocSlice> slices,
        IReadOnlyList<string> enabledOrder)
    {
        foreach (var back in SlicesOf(slices, SummaryDocKind.StsBack))
        {
            var body = new StringBuilder();
            foreach (var f in enabledOrder)
            {
                switch (f)
                {
                    case "stsback_number":
                        TryLine(body, "Номер СТС", Get(back, "Licence_number"));
                        break;
                    case "stsback_owner":
                        TryLine(body, "Собственник (владелец)", JoinOwner(back));
                        break;
                    case "stsback_address":
                        TryLine(body, "Адрес собственника", JoinAddress(back));
                        break;
                    case "stsback_marks":
                        TryLine(body, "Особые отметки", Get(back, "Special_marks"));
                        break;
                    case "stsback_power":
                        TryLine(body, "Мощность, кВт / л.с.", Get(back, "Engine_power"));
                        break;
                    case "stsback_org_code":
                        TryLine(body, "Код подразделения ГИБДД", Get(back, "Issue_organisation_code"));
                        break;
                    case "stsback_issue_date":
                        TryLine(body, "Дата выдачи", Get(back, "Issue_date"));
                        break;
                    case "stsback_issued_by":
                        TryLine(body, "Кем выдан", Get(back, "Issue_organization_ru"));
                        break;
                }
            }
            if (body.Length == 0) continue;
            sb.AppendLine($"{back.TitleRu}:");
            sb.Append(body);
            sb.AppendLine();
        }
    }

    /// <summary>
    /// Lazy sequence. Slices are grouped by kind in the order the kinds are passed, and within each
    /// kind they keep their list order. This grouping is what gives the first-match methods their
    /// priority.
    /// </summary>
    private static IEnumerable<DocSlice> SlicesOf(
        IReadOnlyList<DocSlice> slices,
        params SummaryDocKind[] kinds)
    {
        foreach (var kind in kinds)
        {
            foreach (var s in slices.Where(s => CargoFields.SummaryKind(s.DocType) == kind))
                yield return s;
        }
    }

    /// <summary>
    /// The return value tells callers whether a line was written, and they use it to decide on the
    /// closing blank line.
    /// </summary>
    private static bool TryLine(StringBuilder sb, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        sb.AppendLine($"{label}: {value}");
        return true;
    }

    /// <summary>
    /// A non-blank normalized value wins. A blank or absent normalized value falls back to the OCR
    /// value. The result is null when neither is present.
    /// </summary>
    private static string? Get(DocSlice slice, string name)
    {
        if (slice.Normalized.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v))
            return v;
        if (slice.Ocr.TryGetValue(name, out var o) && !string.IsNullOrWhiteSpace(o))
            return o;
        return null;
    }

    /// <summary>
    /// Joins last, first and middle name with single spaces, skipping blanks. For example, only a
    /// last name "A" and a first name "B" give "A B". The result is null when all three are blank.
    /// </summary>
    private static string? JoinFio(DocSlice slice)
    {
        var last = Get(slice, "Last_name_ru");
        var first = Get(slice, "First_name_ru");
        var middle = Get(slice, "Middle_name_ru");
        var parts = new[] { last, first, middle }.Where(p => !string.IsNullOrWhiteSpace(p));
        var joined = string.Join(" ", parts);
        return string.IsNullOrWhiteSpace(joined) ? null : joined;
    }

    /// <summary>
    /// Example: last "ООО", first "\"X\"" and middle "X". Quotes are stripped, giving "ООО", "X"
    /// and "X". The second "X" is dropped as a case-insensitive duplicate. "ООО X" has unequal
    /// halves, so it stays as is, and it formats to ООО "X".
    /// </summary>
    private static string? JoinOwner(DocSlice slice)
    {
        var parts = new List<string>();
        foreach (var raw in new[]
                 {
                     Get(slice, "Last_name_ru"),
                     Get(slice, "First_name_ru"),
                     Get(slice, "Middle_name_ru"),
                 })
        {
            var part = CollapseOcrQuotes(raw);
            if (part.Length == 0) continue;
            if (parts.Any(p => string.Equals(p, part, StringComparison.OrdinalIgnoreCase)))
                continue;
            parts.Add(part);
        }

        if (parts.Count == 0)
            return null;

        var text = string.Join(" ", parts);
        text = DedupRepeatedPhrase(text);
        return FormatLegalOwner(text);
    }

    /// <summary>
    /// The straight and typographic quote marks, plus backtick and acute accent, that OCR may
    /// produce.
    /// </summary>
    private static bool IsQuoteChar(char c) => c is '"' or '“' or '”' or '«' or '»' or '„' or '‟' or '″' or '‹' or '›' or '`' or '´' or '‛';

    /// <summary>
    /// Blank input gives an empty string. Each run of quote characters first becomes one ASCII
    /// quote. A quote between two letters or digits becomes a space, so A""B turns into A"B and
    /// then "A B". All remaining quotes are deleted, and whitespace is collapsed and trimmed.
    /// </summary>
    private static string CollapseOcrQuotes(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";
        var sb = new StringBuilder(raw.Length);
        var inQuoteRun = false;
        foreach (var c in raw)
        {
            if (IsQuoteChar(c))
            {
                if (!inQuoteRun)
                {
                    sb.Append('"');
                    inQuoteRun = true;
                }
                continue;
            }
            inQuoteRun = false;
            sb.Append(c);
        }

        var text = QuoteBetweenLetters().Replace(sb.ToString(), " ");
        text = text.Replace("\"", "", StringComparison.Ordinal);
        return Spaces().Replace(text, " ").Trim();
    }

    /// <summary>
    /// Only an exact repetition of the whole text is collapsed, with an even word count and halves
    /// equal ignoring case. For example, "ИП A ИП A" becomes "ИП A", while "A B A" is left
    /// unchanged.
    /// </summary>
    private static string DedupRepeatedPhrase(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length >= 2 && words.Length % 2 == 0)
        {
            var half = words.Length / 2;
            var same = true;
            for (var i = 0; i < half; i++)
            {
                if (!string.Equals(words[i], words[i + half], StringComparison.OrdinalIgnoreCase))
                {
                    same = false;
                    break;
                }
            }
            if (same)
                return string.Join(" ", words.Take(half));
        }
        return text;
    }

    /// <summary>
    /// Text without a leading legal-form abbreviation, such as a person's name, is returned
    /// unchanged. Because matching ignores case, "ооо x" becomes ООО "x". An empty name after
    /// trimming returns the form alone.
    /// </summary>
    private static string FormatLegalOwner(string text)
    {
        var m = LegalForm().Match(text);
        if (!m.Success)
            return text;
        var form = m.Groups[1].Value.ToUpperInvariant();
        var name = m.Groups[2].Value.Trim();
        if (name.Length == 0)
            return form;
        return $"{form} \"{name}\"";
    }

    [GeneratedRegex(@"^(ООО|ОАО|ПАО|ЗАО|ФГУП|ГУП|МУП|АНО|НКО|ТСЖ|СНТ|ИП|АО)\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LegalForm();

    [GeneratedRegex(@"(?<=[\p{L}\p{N}])""+(?=[\p{L}\p{N}])")]
    private static partial Regex QuoteBetweenLetters();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>
    /// Region first, then house, building and apartment with their Russian abbreviations, all
    /// separated by commas. For example, region R, house 5 and apartment 12 give "R, д. 5, кв. 12".
    /// The result is null when every part is blank.
    /// </summary>
    private static string? JoinAddress(DocSlice slice)
    {
        var parts = new List<string>();
        var region = Get(slice, "Living_region_ru");
        if (!string.IsNullOrWhiteSpace(region)) parts.Add(region);
        var house = Get(slice, "House_number");
        if (!string.IsNullOrWhiteSpace(house)) parts.Add("д. " + house);
        var building = Get(slice, "Building_number");
        if (!string.IsNullOrWhiteSpace(building)) parts.Add("корп. " + building);
        var apartment = Get(slice, "Apartment_number");
        if (!string.IsNullOrWhiteSpace(apartment)) parts.Add("кв. " + apartment);
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }
}

/// <summary>
/// The constants are the Win32 CF_UNICODETEXT format and the GMEM_MOVEABLE flag. With 20 attempts
/// 50 ms apart, opening the clipboard waits about one second at most.
/// </summary>
internal static class ClipboardText
{
    private const uint CfUnicodeText = 13;
    private const uint GmemMoveable = 0x0002;
    private const int Attempts = 20;
    private const int RetryMs = 50;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetClipboardData(uint uFormat, nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalFree(nint hMem);

    /// <summary>
    /// Null text is copied as an empty string. Without an owner window the clipboard is opened with
    /// a zero handle.
    /// </summary>
    public static void Set(string text, Window? owner = null)
    {
        text ??= "";
        var hwnd = owner == null ? nint.Zero : new WindowInteropHelper(owner).Handle;
        SetWin32(text, hwnd);
    }

    private static void SetWin32(string text, nint hwnd)
    {
        // CF_UNICODETEXT expects UTF-16 text ending in a null character, so one is appended before
        // encoding. Empty text therefore still allocates 2 bytes.
        var bytes = Encoding.Unicode.GetBytes(text + "\0");
        var hGlobal = GlobalAlloc(GmemMoveable, (nuint)bytes.Length);
        if (hGlobal == nint.Zero)
            throw new InvalidOperationException("Не удалось выделить память для буфера обмена.");
        // The memory is filled and unlocked before the clipboard is opened, so the clipboard is
        // held only for the empty-and-set steps.
        var ptr = GlobalLock(hGlobal);
        if (ptr == nint.Zero)
        {
            GlobalFree(hGlobal);
            throw new InvalidOperationException("Не удалось заблокировать память буфера обмена.");
        }

        try
        {
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
        }
        finally
        {
            GlobalUnlock(hGlobal);
        }

        var opened = false;
        for (var i = 0; i < Attempts; i++)
        {
            if (OpenClipboard(hwnd))
            {
                opened = true;
                break;
            }

            Thread.Sleep(RetryMs);
        }

        if (!opened)
        {
            // Until SetClipboardData succeeds the block still belongs to this process, so each
            // failure path frees it. After success the system owns it and it must not be freed.
            GlobalFree(hGlobal);
            throw new InvalidOperationException(
                "Буфер обмена занят другой программой. Выделите текст и нажмите Ctrl+C.");
        }

        try
        {
            // EmptyClipboard must come after a successful OpenClipboard and clears any previous
            // formats.
            EmptyClipboard();
            if (SetClipboardData(CfUnicodeText, hGlobal) == nint.Zero)
            {
                GlobalFree(hGlobal);
                throw new InvalidOperationException("Не удалось записать текст в буфер обмена.");
            }
        }
        finally
        {
            // In a finally block so the clipboard is released even when the set fails and an
            // exception is thrown.
            CloseClipboard();
        }
    }
}
