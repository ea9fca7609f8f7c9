/*
 * Carries what recognizing one batch of frames produced: field rows, payloads, document slices,
 * previews and a cargo summary text, each required and set only at initialization.
 */
using System.Collections.Generic;
using MiveRia.Desktop.Models;
using RussianDocs.DocumentProcessing.ViewModel;

namespace MiveRia.Desktop.Services;

/// <summary>
/// Промежуточный результат распознавания партии кадров. Не содержит ссылок на UI.
/// </summary>
public sealed class BatchRunOutcome
{
    public required IReadOnlyList<FieldRow> Rows { get; init; }
    public required IReadOnlyList<Payload> Payloads { get; init; }
    public required string CargoSummaryText { get; init; }
    public required IReadOnlyList<DocSlice> Slices { get; init; }
    public required IReadOnlyList<DocumentPreviewItem> Documents { get; init; }
    /// <summary>
    /// Optional; stays an empty string when no status is given.
    /// </summary>
    public string StatusMessage { get; init; } = "";
}
