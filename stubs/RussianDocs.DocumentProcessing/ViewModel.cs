// Stand-in for the engine's view model (see Imaging.cs).
namespace RussianDocs.DocumentProcessing.ViewModel;

public static class Labels
{
    /// <summary>The label without its trailing "_suffix": "STSBACK_2006" gives "STSBACK".</summary>
    public static string BaseDocType(string label)
    {
        int underscore = label.LastIndexOf('_');
        return underscore < 0 ? label : label[..underscore];
    }
}

public sealed class Payload
{
    public required string DocType { get; init; }

    public required List<PayloadField> Fields { get; init; }
}

public sealed class PayloadField
{
    public required string Name { get; init; }

    public string? Value { get; init; }

    public string? Normalized { get; init; }

    /// <summary>The QR code carries no confidence, so this stays null.</summary>
    public double? Conf { get; init; }
}
