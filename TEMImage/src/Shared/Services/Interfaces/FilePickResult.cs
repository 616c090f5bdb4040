namespace TEMImage.Shared.Services.Interfaces;

/// <summary>
/// Represents a picked file.
/// </summary>
public sealed class FilePickResult
{
    /// <summary>
    /// Native path (best-effort). May be a content:// URI on Android.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// Opens the file for read.
    /// </summary>
    public required Func<Task<Stream>> OpenReadAsync { get; init; }
}
