namespace TEMImage.Shared.Services.Interfaces;

/// <summary>
/// Options used to open a file picker dialog.
/// </summary>
public sealed class FilePickOptions
{
    /// <summary>
    /// Title of the dialog window (optional).
    /// </summary>
    public string? Title { get; init; }

    /// <summary>
    /// File patterns, e.g. "*.png", "*.jpg", "*.tif".
    /// </summary>
    public IReadOnlyList<string> Patterns { get; init; }

    /// <summary>
    /// Allow selecting multiple files.
    /// </summary>
    public bool AllowMultiple { get; init; }

    /// <summary>
    /// Initial directory for the picker (optional).
    /// </summary>
    public string? DefaultDirectory { get; init; }
}
