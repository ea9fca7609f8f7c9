/*
 * Collapses several recognized copies of the same document into one slice for the cargo summary.
 * MergeForCargo puts slices into buckets by a string key. The key is built from the document kind
 * and its strongest identifying field, falling back through weaker fields and finally to the
 * source. A bucket of one passes through unchanged, and larger buckets go to MergeGroup.
 * MergeGroup votes each field across the copies with VoteField, which counts identical values and
 * breaks ties on confidence. It then rebuilds the bucket's first slice with the winning values, a
 * canonical title and a source that notes how many copies were merged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MiveRia.Desktop.Services;

public static class DocumentMerge
{
    public static IReadOnlyList<DocSlice> MergeForCargo(IReadOnlyList<DocSlice> slices)
    {
        // A list of zero or one slice is returned as the same instance, with no grouping.
        if (slices.Count <= 1)
            return slices;

        // Keys compare ordinally, so any difference in case or script inside a key gives a
        // separate group.
        Dictionary<string, List<DocSlice>> groups = new(StringComparer.Ordinal);
        foreach (DocSlice slice in slices)
        {
            string key = GroupKey(slice);
            if (!groups.TryGetValue(key, out List<DocSlice>? bucket))
            {
                bucket = new List<DocSlice>();
                groups[key] = bucket;
            }
            bucket.Add(slice);
        }

        List<DocSlice> merged = new(groups.Count);
        foreach ((string _, List<DocSlice> group) in groups)
            merged.Add(group.Count == 1 ? group[0] : MergeGroup(group));

        return merged;
    }

    private static string GroupKey(DocSlice slice)
    {
        // Kinds with no rule of their own get "other:" plus the DocId, so they merge only with
        // slices that share that id.
        SummaryDocKind kind = CargoFields.SummaryKind(slice.DocType);
        return kind switch
        {
            SummaryDocKind.Passport => PassportKey(slice),
            SummaryDocKind.PassportAddr => AddrKey(slice),
            SummaryDocKind.Sts => StsFrontKey(slice),
            SummaryDocKind.StsBack => StsBackKey(slice),
            SummaryDocKind.Dl => FieldKey("dl", slice, "Licence_number"),
            SummaryDocKind.DlBack => FieldKey("dlback", slice, "Licence_number"),
            _ => "other:" + slice.DocId,
        };
    }

    private static string PassportKey(DocSlice slice)
    {
        // A number of at least 8 letters and digits is taken as the identity. For example "45 12
        // 345678" strips to "4512345678" (10 characters) and gives "passport:num:4512345678".
        string num = NormalizeDigitsAndLetters(Get(slice, "Licence_number"));
        if (num.Length >= 8)
            return "passport:num:" + num;

        // The fingerprint has the form last|first|birth, each part normalized by NormalizeLoose,
        // and is empty when no part was read.
        string fio = FioFingerprint(slice);
        if (fio.Length > 0)
            return "passport:fio:" + fio;

        // With neither a number nor a name, only slices from the same source can merge.
        return "passport:src:" + slice.Source;
    }

    private static string AddrKey(DocSlice slice)
    {
        // The registration address is tried before the general address, and both use the same
        // "addr:" prefix. So a registration read on one copy matches the same text read as Address
        // on another. Anything under 12 characters after whitespace removal is too weak to key on.
        string reg = NormalizeLoose(Get(slice, "Registration_address"));
        if (reg.Length >= 12)
            return "addr:" + reg;

        string address = NormalizeLoose(Get(slice, "Address"));
        if (address.Length >= 12)
            return "addr:" + address;

        return "addr:src:" + slice.Source;
    }

    private static string StsFrontKey(DocSlice slice)
    {
        StsVehicleRole role = StsClassification.Role(slice.Ocr);
        // The role tag in every key keeps tractor and trailer certificates apart even when their
        // numbers match; any role other than Trailer counts as tractor.
        string roleTag = role == StsVehicleRole.Trailer ? "trailer" : "tractor";

        // The first identifier long enough decides the key: licence number (at least 6), then VIN
        // (at least 11), then plate (at least 6), then the source.
        string lic = StsClassification.NormalizeLicenceNumber(Get(slice, "Licence_number"));
        if (lic.Length >= 6)
            return "sts:" + roleTag + ":lic:" + lic;

        string vin = NormalizeDigitsAndLetters(Get(slice, "VIN"));
        if (vin.Length >= 11)
            return "sts:" + roleTag + ":vin:" + vin;

        string plate = StsClassification.NormalizePlate(Get(slice, "Reg_number"));
        if (plate.Length >= 6)
            return "sts:" + roleTag + ":plate:" + plate;

        return "sts:" + roleTag + ":src:" + slice.Source;
    }

    private static string StsBackKey(DocSlice slice)
    {
        string lic = StsClassification.NormalizeLicenceNumber(Get(slice, "Licence_number"));
        if (lic.Length >= 6)
            return "stsback:lic:" + lic;

        return "stsback:src:" + slice.Source;
    }

    private static string FieldKey(string prefix, DocSlice slice, string field)
    {
        // Any non-empty value is enough. For example "77 12 345678" with prefix "dl" gives
        // "dl:Licence_number:7712345678". The different prefixes keep fronts and backs from ever
        // merging.
        string value = NormalizeDigitsAndLetters(Get(slice, field));
        return value.Length > 0 ? $"{prefix}:{field}:{value}" : prefix + ":src:" + slice.Source;
    }

    private static DocSlice MergeGroup(IReadOnlyList<DocSlice> group)
    {
        // The first slice is the anchor, and every field not reset in the with expression below is
        // carried over from it.
        DocSlice anchor = group[0];
        SummaryDocKind kind = CargoFields.SummaryKind(anchor.DocType);

        Dictionary<string, string> ocr = new(StringComparer.Ordinal);
        Dictionary<string, string> normalized = new(StringComparer.Ordinal);
        Dictionary<string, double?> conf = new(StringComparer.Ordinal);

        // Only names found in some copy's Ocr map are voted, so a field present only in Normalized
        // is left out of the merged slice.
        HashSet<string> keys = new(StringComparer.Ordinal);
        foreach (DocSlice slice in group)
        {
            foreach (string key in slice.Ocr.Keys)
                keys.Add(key);
        }

        foreach (string name in keys)
        {
            (string? bestOcr, string? bestNorm, double? bestConf) = VoteField(group, name);
            // A field with no non-blank value in any copy is absent from all three merged maps.
            if (string.IsNullOrWhiteSpace(bestOcr))
                continue;
            ocr[name] = bestOcr;
            if (!string.IsNullOrWhiteSpace(bestNorm))
                normalized[name] = bestNorm;
            if (bestConf is not null)
                conf[name] = bestConf;
        }

        string title = CanonicalTitle(kind, anchor, ocr);

        string source = anchor.Source;
        // Three copies from "scan.jpg" give "scan.jpg (+2 коп.)".
        if (group.Count > 1)
            source = $"{anchor.Source} (+{group.Count - 1} коп.)";

        return anchor with
        {
            Ocr = ocr,
            Normalized = normalized,
            Conf = conf,
            TitleRu = title,
            Source = source,
        };
    }

    private static string CanonicalTitle(
        SummaryDocKind kind,
        DocSlice anchor,
        IReadOnlyDictionary<string, string> ocr)
    {
        // The certificate title is rebuilt from the role read off the merged fields, always as
        // block 1.
        if (kind == SummaryDocKind.Sts)
            return StsClassification.BlockTitle(StsClassification.Role(ocr), 1);

        return CargoFields.DocTypeRussian(anchor.DocType);
    }

    private static (string? Ocr, string? Normalized, double? Conf) VoteField(
        IReadOnlyList<DocSlice> group,
        string name)
    {
        List<(string Ocr, string? Norm, double Conf)> votes = new();
        foreach (DocSlice slice in group)
        {
            // The vote value comes from Get, so where a copy has a normalized value, that string,
            // not the raw OCR, ends up in the merged Ocr map.
            string raw = Get(slice, name);
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            // A missing or null confidence counts as 0.5.
            double conf = slice.Conf.TryGetValue(name, out double? c) && c.HasValue
                ? c.Value
                : 0.5;
            string? norm = slice.Normalized.TryGetValue(name, out string? n) && !string.IsNullOrWhiteSpace(n)
                ? n
                : null;
            votes.Add((raw, norm, conf));
        }

        if (votes.Count == 0)
            return (null, null, null);

        Dictionary<string, (int Count, double Best, string? Norm)> tally = new(StringComparer.Ordinal);
        foreach ((string valueOcr, string? norm, double conf) in votes)
        {
            // A new bucket starts at count 0 and best 0 with this vote's norm. A later, more
            // confident vote replaces the norm only if it has one.
            if (!tally.TryGetValue(valueOcr, out (int Count, double Best, string? Norm) bucket))
                bucket = (0, 0, norm);
            bucket.Count++;
            if (conf > bucket.Best)
            {
                bucket.Best = conf;
                bucket.Norm = norm ?? bucket.Norm;
            }
            tally[valueOcr] = bucket;
        }

        // The most frequent value wins, and equal counts go to the higher single confidence. "A"
        // read twice at 0.6 and 0.5 beats "B" read once at 0.9, but "A" once at 0.6 loses to "B"
        // once at 0.9.
        string bestValue = tally
            .OrderByDescending(static kv => kv.Value.Count)
            .ThenByDescending(static kv => kv.Value.Best)
            .First()
            .Key;

        (int _, double best, string? normBest) = tally[bestValue];
        // The confidence returned is the best single confidence of the winning value, not an
        // average.
        return (bestValue, normBest, best);
    }

    private static string FioFingerprint(DocSlice slice)
    {
        string last = NormalizeLoose(Get(slice, "Last_name_ru"));
        string first = NormalizeLoose(Get(slice, "First_name_ru"));
        string born = NormalizeLoose(Get(slice, "Birth_date"));
        // With no part read there is no fingerprint, so PassportKey falls back to the source file.
        if (last.Length == 0 && first.Length == 0 && born.Length == 0)
            return "";
        StringBuilder sb = new();
        sb.Append(last);
        sb.Append('|');
        sb.Append(first);
        sb.Append('|');
        sb.Append(born);
        return sb.ToString();
    }

    private static string Get(DocSlice slice, string name)
    {
        // A normalized value takes precedence over OCR, and a blank value counts as missing in
        // both.
        if (slice.Normalized.TryGetValue(name, out string? norm) && !string.IsNullOrWhiteSpace(norm))
            return norm;
        if (slice.Ocr.TryGetValue(name, out string? ocr) && !string.IsNullOrWhiteSpace(ocr))
            return ocr;
        return "";
    }

    private static string NormalizeDigitsAndLetters(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";

        StringBuilder sb = new(raw.Length);
        string upper = raw.Trim().ToUpperInvariant();
        for (int i = 0; i < upper.Length; i++)
        {
            char ch = upper[i];
            // Only ASCII digits, Latin A–Z, Cyrillic А–Я and Ё survive upper-casing; spaces,
            // punctuation and other letters are dropped.
            if (ch is >= '0' and <= '9' or (>= 'A' and <= 'Z') or (>= 'А' and <= 'Я') or 'Ё')
                sb.Append(ch);
        }

        return sb.ToString();
    }

    private static string NormalizeLoose(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";

        // Only whitespace is removed before upper-casing; punctuation stays.
        return new string(raw.Where(static c => !char.IsWhiteSpace(c)).ToArray()).ToUpper(CultureInfo.InvariantCulture);
    }
}
