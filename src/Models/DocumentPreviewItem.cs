using System.Windows.Media.Imaging;

namespace MiveRia.Desktop.Models;

/// <summary>One recognised document in the preview list, shown by Title.</summary>
public sealed class DocumentPreviewItem
{
    public required string Id { get; init; }

    /// <summary>Settable, since StsBackMatcher renames STS back sides after their fronts.</summary>
    public required string Title { get; set; }

    public BitmapSource? Canvas { get; init; }
}
