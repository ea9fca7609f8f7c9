namespace MiveRia.Desktop.Models;

/// <summary>One recognised field as a row of the field table.</summary>
public sealed class FieldRow
{
    public string DocId { get; init; } = "";

    /// <summary>Settable, since StsBackMatcher renames the source of STS back sides.</summary>
    public string Source { get; set; } = "";

    public string Display { get; init; } = "";

    public string? Value { get; init; }

    public string? Normalized { get; init; }

    public string Conf { get; init; } = "";

    public string Status { get; init; } = "";
}
