/*
 * Loads one Recognizer on a background thread and runs batches of image paths through it,
 * producing preview tiles, per-field rows, view-model payloads and a cargo summary text. The
 * integer _running is a gate shared by both public operations: TryRunBatchAsync claims it with a
 * compare-exchange and gives up at once if it is taken, while LoadAsync polls the same gate before
 * disposing the old recognizer and installing the new one, so a batch never sees its recognizer
 * disposed underneath it. RunBatchCore expands paths into frames, recognizes each frame, collects
 * per-document slices, runs StsBackMatcher before and after merging, and builds rows from the
 * merged slices. Failures come back as message strings rather than exceptions.
 */
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using MiveRia.Desktop.Models;
using RussianDocs.DocumentProcessing.Inference;
using RussianDocs.DocumentProcessing.Modules;
using RussianDocs.DocumentProcessing.Pipeline;
using RussianDocs.DocumentProcessing.ViewModel;

namespace MiveRia.Desktop.Services;

/// <summary>
/// Holds one loaded Recognizer and lets only one batch run at a time; the _running flag is 0 when
/// idle and 1 while a batch is in progress or a reload swaps the recognizer.
/// </summary>
public sealed class RecognizerSession : IDisposable
{
    /// <summary>
    /// Null until a LoadAsync succeeds; only replaced while the gate is held.
    /// </summary>
    private Recognizer? _recognizer;
    private int _running;

    public bool IsReady => _recognizer is not null;
    /// <summary>
    /// Volatile.Read makes a UI-thread reader see the value most recently written by the worker
    /// thread.
    /// </summary>
    public bool IsRunning => Volatile.Read(ref _running) != 0;

    /// <summary>
    /// Processor count clamped to 1..4: 8 cores give 4, 2 cores give 2.
    /// </summary>
    private static int DefaultIntraOpThreads
    {
        get
        {
            var n = Environment.ProcessorCount;
            return Math.Min(4, Math.Max(1, n));
        }
    }

    /// <summary>
    /// Builds the recognizer on the thread pool and reports (false, message) instead of throwing;
    /// on failure any recognizer already loaded is left in place.
    /// </summary>
    public async Task<(bool ok, string message)> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var threads = DefaultIntraOpThreads;
            // The token is only checked before the work starts; a cancelled start throws
            // OperationCanceledException, which the catch turns into (false, message).
            var r = await Task.Run(
                    () => new Recognizer(
                        device: Device.cpu,
                        intraOpThreads: threads,
                        ocrPipelineTier: OcrTier.None,
                        autoOrient: true,
                        quiet: true),
                    cancellationToken)
                .ConfigureAwait(false);
            // A running batch holds the old recognizer, so the swap waits for the batch gate.
            while (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
                await Task.Delay(50).ConfigureAwait(false);
            // The finally releases the gate even if disposing the old recognizer throws.
            try
            {
                _recognizer?.Dispose();
                _recognizer = r;
            }
            finally
            {
                Interlocked.Exchange(ref _running, 0);
            }
            return (true, "Модели загружены.");
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps wrapper exceptions so the message shown is the innermost
            // one.
            return (false, ex.GetBaseException().Message);
        }
    }

    /// <summary>Returns null outcome if busy (already running).</summary>
    public async Task<(BatchRunOutcome? outcome, string? error)> TryRunBatchAsync(
        IReadOnlyList<string> paths,
        AppSettings settings,
        IProgress<BatchProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Busy is reported as (null, null), which callers can tell apart from a failure because
        // failures carry a message.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
            return (null, null);

        try
        {
            // Read after the gate is claimed, so a concurrent reload cannot dispose this instance
            // until the batch finishes.
            var recognizer = _recognizer;
            if (recognizer is null)
                return (null, "Распознаватель не загружен.");

            // The token only prevents the batch from starting; RunBatchCore itself never observes
            // it once running.
            return await Task.Run(
                    () => RunBatchCore(recognizer, paths, settings, progress),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return (null, ex.GetBaseException().Message);
        }
        finally
        {
            // Released on every path, including the early return when no recognizer is loaded.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    private static (BatchRunOutcome? outcome, string? error) RunBatchCore(
        Recognizer recognizer,
        IReadOnlyList<string> paths,
        AppSettings settings,
        IProgress<BatchProgress>? progress)
    {
        // Any path expansion error aborts the whole batch before any frame is recognized.
        var (frames, framesError) = FrameExpand.ExpandPaths(paths);
        if (framesError is not null)
            return (null, framesError);

        var opt = new RunOptions
        {
            Docconf = 0.5,
            ImgSize = 1500,
            Quiet = true,
        };

        var payloads = new List<Payload>();
        var slices = new List<DocSlice>();
        var documents = new List<DocumentPreviewItem>();
        // Counts STS front blocks per vehicle role so repeated ones get numbered titles.
        var stsRoleCounts = new Dictionary<StsVehicleRole, int>();
        var recognized = 0;

        for (var fi = 0; fi < frames.Count; fi++)
        {
            var frame = frames[fi];
            // Progress is 1-based: the first frame of three reports 1/3.
            progress?.Report(new BatchProgress(fi + 1, frames.Count, $"Распознавание: кадр {fi + 1}/{frames.Count}…"));
            // The frame image is disposed at the end of each frame iteration, after all its
            // results are handled.
            using var rgb = frame.Rgb;

            foreach (var results in recognizer.RunFrame(rgb, opt))
            {
                using var resultsDispose = results;

                // A fresh id links this document's slice, preview tile and rows; StsBackMatcher
                // relies on it to find them.
                var docId = Guid.NewGuid().ToString("N");
                var payload = Recognizer.BuildViewModel(results, false);
                payloads.Add(payload);

                var family = CargoFields.Family(results.DocType);
                var titleRu = ResolveTitleRu(results, stsRoleCounts);
                var source = $"{frame.SourceLabel} — {titleRu}";

                // "NONE" marks an unrecognized result; only other types count toward the status
                // message.
                if (results.DocType != "NONE")
                    recognized++;

                BitmapSource? canvasImage = null;
                // The canvas taken from the results is converted to a bitmap and then disposed
                // here in the finally.
                var canvasRaw = results.TakeCanvas();
                try
                {
                    if (canvasRaw is not null)
                        canvasImage = Preview.FromRgbImage(canvasRaw);

                    // Slices need a recognized type and at least one OCR field; a recognized
                    // document with no OCR still gets a preview tile below but no rows.
                    if (results.DocType != "NONE" && results.Ocr.Count > 0)
                    {
                        // Copied so registration fields added for passports do not change
                        // results.Ocr.
                        var ocr = new Dictionary<string, string>(results.Ocr);
                        if (CargoFields.SummaryKind(results.DocType) == SummaryDocKind.PassportAddr)
                            RegistrationFields.ApplyToOcr(results, ocr);
                        var conf = BuildFieldConf(payload);
                        slices.Add(new DocSlice(
                            docId,
                            results.DocType,
                            source,
                            titleRu,
                            ocr,
                            new Dictionary<string, string>(results.OcrNormalized),
                            conf));
                    }

                    if (results.DocType != "NONE")
                    {
                        documents.Add(new DocumentPreviewItem
                        {
                            Id = docId,
                            Title = titleRu,
                            Canvas = canvasImage,
                        });
                    }
                }
                finally
                {
                    canvasRaw?.Dispose();
                }
            }
        }

        // The first pass runs on the unmerged slices with an empty row list, so only slice titles
        // and preview tiles change; the second pass repeats matching on the merged slices and also
        // rewrites Source on the rows just built from them.
        StsBackMatcher.Apply(slices, documents, new List<FieldRow>());
        var mergedSlices = DocumentMerge.MergeForCargo(slices);
        var dedupedRows = new List<FieldRow>();
        foreach (var slice in mergedSlices)
            dedupedRows.AddRange(BuildCargoRowsFromSlice(slice));
        // Copied into a List because StsBackMatcher replaces elements in place.
        var finalSlices = mergedSlices.ToList();
        StsBackMatcher.Apply(finalSlices, documents, dedupedRows);

        var cargoSummaryText = CargoText.Build(finalSlices, settings);

        var statusMessage = recognized == 0
            ? "Документы не распознаны."
            : $"Готово. Распознано документов: {recognized}, кадров: {frames.Count}.";

        return (new BatchRunOutcome
        {
            Rows = dedupedRows,
            Payloads = payloads,
            CargoSummaryText = cargoSummaryText,
            Slices = finalSlices,
            Documents = documents,
            StatusMessage = statusMessage,
        }, null);
    }

    /// <summary>
    /// STS fronts are titled by vehicle role with a per-role counter, so numbering follows frame
    /// order: tractor, trailer, tractor give "СТС тягача", "СТС прицепа", "СТС тягача (2)". Backs
    /// and other types use the plain Russian type name.
    /// </summary>
    private static string ResolveTitleRu(
        Results results,
        Dictionary<StsVehicleRole, int> stsRoleCounts)
    {
        if (CargoFields.Family(results.DocType) == "STS" &&
            !results.DocType.Contains("BACK", StringComparison.OrdinalIgnoreCase))
        {
            var role = StsClassification.Role(results.Ocr);
            stsRoleCounts.TryGetValue(role, out var n);
            n++;
            stsRoleCounts[role] = n;
            return StsClassification.BlockTitle(role, n);
        }

        return CargoFields.DocTypeRussian(results.DocType);
    }

    /// <summary>
    /// Keyed by field name with ordinal comparison; if a name repeats, the last field's confidence
    /// wins.
    /// </summary>
    private static Dictionary<string, double?> BuildFieldConf(Payload payload)
    {
        var conf = new Dictionary<string, double?>(StringComparer.Ordinal);
        foreach (var field in payload.Fields)
            conf[field.Name] = field.Conf;
        return conf;
    }

    /// <summary>
    /// Takes the union of raw and normalized keys so a field present on only one side still gets a
    /// row, with the other value null. Mass fields keep digits only; confidence is formatted
    /// invariantly to at most four decimals (0.87654321 gives "0.8765") and is empty when absent.
    /// Row order follows HashSet enumeration, which is not defined.
    /// </summary>
    private static List<FieldRow> BuildCargoRowsFromSlice(DocSlice slice)
    {
        var rows = new List<FieldRow>();
        var keys = new HashSet<string>(slice.Ocr.Keys, StringComparer.Ordinal);
        foreach (var key in slice.Normalized.Keys)
            keys.Add(key);

        foreach (var name in keys)
        {
            if (!CargoFields.IsCargoField(name, slice.DocType))
                continue;
            var raw = slice.Ocr.TryGetValue(name, out var value) ? value : null;
            var norm = slice.Normalized.TryGetValue(name, out var nval) ? nval : null;
            slice.Conf.TryGetValue(name, out var conf);
            rows.Add(new FieldRow
            {
                DocId = slice.DocId,
                Source = slice.Source,
                Display = CargoFields.FieldLabelRussian(name, slice.DocType),
                Value = CargoFields.IsMassField(name) ? CargoFields.DigitsOnly(raw) : raw,
                Normalized = CargoFields.IsMassField(name) ? CargoFields.DigitsOnly(norm) : norm,
                Conf = conf?.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                Status = CargoFields.StatusRussian("unchecked"),
            });
        }

        return rows;
    }

    public void Dispose()
    {
        _recognizer?.Dispose();
        _recognizer = null;
    }
}
