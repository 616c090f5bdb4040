namespace TEMImage.Shared.Services.Interfaces;

/// <summary>
/// Options used to open a save file dialog.
/// </summary>
public sealed class FileSaveOptions
{
    /// <summary>
    /// Title of the dialog window (optional).
    /// </summary>
    public string? Title { get; init; }

    /// <summary>
    /// Suggested filename (optional).
    /// </summary>
    public string? DefaultFileName { get; init; }

    /// <summary>
    /// Default extension (optional). e.g. ".tif"
    /// </summary>
    public string? DefaultExtension { get; init; }

    /// <summary>
    /// Initial directory for the picker (optional).
    /// </summary>
    public string? DefaultDirectory { get; init; }

    /// <summary>
    /// Ask for confirmation when overwriting an existing file (optional).
    /// Platform implementations can choose to ignore this.
    /// </summary>
    public bool OverwritePrompt { get; init; }

    /// <summary>
    /// File patterns, e.g. "*.png", "*.jpg", "*.tif".
    /// </summary>
    public IReadOnlyList<string> Patterns { get; init; }
}
