/*
 * Pairs STS back-side slices with their front side by normalized licence number and renames the
 * back as the front title plus " (оборотная)". A dictionary from licence to front title is built
 * from every Sts slice first, then each StsBack slice with a matching licence is replaced in the
 * list and its new title and source are pushed to the preview tile and rows sharing its DocId. All
 * three lists are changed in place.
 */
using System.Collections.Generic;
using MiveRia.Desktop.Models;

namespace MiveRia.Desktop.Services;

/// <summary>
/// Matches STS back-side scans to their front by licence number and renames
/// the document title (and its preview tile) so the user can tell them apart.
/// </summary>
internal static class StsBackMatcher
{
    public static void Apply(
        List<DocSlice> slices,
        List<DocumentPreviewItem> documents,
        List<FieldRow> rows)
    {
        // Case-insensitive keys; when two fronts share a licence, the later one's title wins.
        var licenceToFrontTitle = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var slice in slices)
        {
            if (CargoFields.SummaryKind(slice.DocType) != SummaryDocKind.Sts)
                continue;

            var licence = StsClassification.NormalizeLicenceNumber(
                slice.Ocr.GetValueOrDefault("Licence_number"));
            if (string.IsNullOrEmpty(licence))
                continue;

            licenceToFrontTitle[licence] = slice.TitleRu;
        }

        if (licenceToFrontTitle.Count == 0)
            return;

        for (var i = 0; i < slices.Count; i++)
        {
            var slice = slices[i];
            if (CargoFields.SummaryKind(slice.DocType) != SummaryDocKind.StsBack)
                continue;

            var licence = StsClassification.NormalizeLicenceNumber(
                slice.Ocr.GetValueOrDefault("Licence_number"));
            if (string.IsNullOrEmpty(licence) ||
                !licenceToFrontTitle.TryGetValue(licence, out var frontTitle))
                continue;

            var newTitle = frontTitle + " (оборотная)";
            var newSource = ReplaceTitleInSource(slice.Source, newTitle);

            // Records are immutable, so the slice is replaced in the caller's list with a modified
            // copy.
            slices[i] = slice with { TitleRu = newTitle, Source = newSource };

            foreach (var item in documents)
            {
                if (item.Id != slice.DocId)
                    continue;
                item.Title = newTitle;
                break;
            }

            foreach (var row in rows)
            {
                if (row.DocId == slice.DocId)
                    row.Source = newSource;
            }
        }
    }

    /// <summary>
    /// Source has the form "label — title"; only the text after the last separator is swapped, so
    /// "scan.jpg — X" becomes "scan.jpg — X (оборотная)". Without a separator the whole source
    /// becomes the new title.
    /// </summary>
    private static string ReplaceTitleInSource(string source, string newTitle)
    {
        var sep = source.LastIndexOf(" — ", StringComparison.Ordinal);
        return sep < 0 ? newTitle : source[..sep] + " — " + newTitle;
    }
}
