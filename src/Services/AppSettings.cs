/*
 * Stores user preferences as indented JSON in the per-user application data folder and repairs
 * them when they are read back. Load reads the file and carries over a counter that was stored
 * under an older key. It then drops summary line ids that SummaryLineCatalog does not know and
 * rebuilds a complete display order with MergeOrder. A missing or unreadable file gives a fresh
 * instance. Save writes the whole object back. OrderedEnabledIds turns the two summary lists into
 * the sequence of enabled lines to show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MiveRia.Desktop.Services;

public sealed class AppSettings
{
    /// <summary>
    /// Serialized under the key uiCatalogStamp instead of the property name;
    /// MigrateLegacyTrialCounter reads files that only have the property-name key.
    /// </summary>
    [JsonPropertyName("uiCatalogStamp")]
    public int TrialRecognitionsUsed { get; set; }

    /// <summary>
    /// Ids of the summary lines that are switched on; display order comes from SummaryLineOrder
    /// first, and this list's order matters only for ids missing there.
    /// </summary>
    public List<string> SummaryLines { get; set; } = SummaryLineCatalog.DefaultEnabled().ToList();

    /// <summary>
    /// Saved display order, which may also list disabled ids; when empty, MergeOrder falls back to
    /// the enabled ids and then catalog order.
    /// </summary>
    public List<string> SummaryLineOrder { get; set; } = [];

    public bool ShowFieldTable { get; set; } = true;

    public double TableHeightShare { get; set; } = 0.32;

    public double DocumentListHeightShare { get; set; } = 0.22;

    public double PreviewColumnWidth { get; set; } = 0.45;

    public double ZoomPercent { get; set; } = 100;

    public string ActivationKey { get; set; } = string.Empty;

    /// <summary>
    /// System.IO.Path is written out in full because this property's own name hides the type inside
    /// the class.
    /// </summary>
    private static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MiveRia.Desktop",
        "settings.json");

    public static AppSettings Load()
    {
        var path = Path;
        if (!File.Exists(path))
            return new AppSettings();
        try
        {
            var json = File.ReadAllText(path);
            var loaded = JsonSerializer.Deserialize<AppSettings>(json);
            if (loaded is null)
                return new AppSettings();

            MigrateLegacyTrialCounter(json, loaded);

            // An explicit null in the JSON bypasses the property initializers, so both lists are
            // repaired before they are used.
            loaded.SummaryLineOrder ??= [];
            loaded.SummaryLines ??= [];

            // Captured before unknown ids are filtered out, so it records every id the file
            // mentioned, enabled or not.
            var seen = new HashSet<string>(
                loaded.SummaryLineOrder.Concat(loaded.SummaryLines),
                StringComparer.Ordinal);

            loaded.SummaryLineOrder = loaded.SummaryLineOrder.Where(SummaryLineCatalog.IsKnown).ToList();
            loaded.SummaryLines = loaded.SummaryLines.Where(SummaryLineCatalog.IsKnown).ToList();

            loaded.SummaryLineOrder = MergeOrder(loaded.SummaryLineOrder, loaded.SummaryLines);

            // An empty enabled list, whether saved that way or emptied by filtering, is replaced
            // by the defaults. Otherwise only defaults the file never mentioned are switched on:
            // with order [A, B], enabled [A] and defaults {A, C}, C is added and B stays off.
            if (loaded.SummaryLines.Count == 0)
                loaded.SummaryLines = SummaryLineCatalog.DefaultEnabled().ToList();
            else
            {
                foreach (var id in SummaryLineCatalog.DefaultEnabled())
                {
                    if (!seen.Contains(id) && !loaded.SummaryLines.Contains(id))
                        loaded.SummaryLines.Add(id);
                }
            }

            return loaded;
        }
        catch
        {
            // Any failure while reading, parsing or repairing the file gives default settings
            // instead of an exception.
            return new AppSettings();
        }
    }

    /// <summary>
    /// Creates the folder on first use and overwrites the whole file; unlike Load, it catches no
    /// failures, so they reach the caller.
    /// </summary>
    public void Save()
    {
        var path = Path;
        var dir = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        File.WriteAllText(path, json);
    }

    public bool IsLineEnabled(string id) => SummaryLines.Contains(id);

    /// <summary>
    /// Walks the merged order and keeps only enabled ids; Remove succeeds once per id, so
    /// duplicates drop out. Example: order [B, A] with enabled [A, B, A] gives [B, A].
    /// </summary>
    public IReadOnlyList<string> OrderedEnabledIds()
    {
        var enabled = new HashSet<string>(SummaryLines, StringComparer.Ordinal);
        var result = new List<string>();
        foreach (var id in MergeOrder(SummaryLineOrder, SummaryLines))
        {
            if (!enabled.Remove(id))
                continue;
            result.Add(id);
        }
        result.AddRange(enabled);
        return result;
    }

    /// <summary>
    /// Copies a numeric TrialRecognitionsUsed value only when uiCatalogStamp is absent. A number
    /// outside int range makes GetInt32 throw, and Load's catch then returns defaults.
    /// </summary>
    private static void MigrateLegacyTrialCounter(string json, AppSettings loaded)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("uiCatalogStamp", out _))
                return;
            if (root.TryGetProperty("TrialRecognitionsUsed", out var legacy) &&
                legacy.ValueKind == JsonValueKind.Number)
            {
                loaded.TrialRecognitionsUsed = legacy.GetInt32();
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// Builds an order without duplicates, compared ordinally: first the saved order, then the
    /// enabled ids it lacks, then the remaining catalog ids. Example: saved [C], enabled [A, C],
    /// catalog [A, B, C] gives [C, A, B]. A null list counts as empty.
    /// </summary>
    private static List<string> MergeOrder(List<string>? savedOrder, List<string>? enabled)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>();
        foreach (var id in savedOrder ?? [])
        {
            if (seen.Add(id))
                result.Add(id);
        }
        foreach (var id in enabled ?? [])
        {
            if (seen.Add(id))
                result.Add(id);
        }
        foreach (var id in SummaryLineCatalog.CatalogOrder())
        {
            if (seen.Add(id))
                result.Add(id);
        }
        return result;
    }
}
