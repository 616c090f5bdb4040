namespace TEMImage.Features.FileImport.Domain.Entities;

/// <summary>
/// This class is used by both the file importer and the maps view.
/// </summary>
public class ImportDialogInfo
{
    /// <summary>
    /// Can be populated with an initial folder location retrieved from a setting object.
    /// </summary>
    public string? InitialFolder { get; set; }

    /// <summary>
    /// Current project
    /// </summary>
    public long? ProjectId { get; set; }

    /// <summary>
    /// When set, SOLNOTRA will always pick the folder and not let the user select a single file.
    /// </summary>
    public bool AutoPickFolder { get; set; }
}
