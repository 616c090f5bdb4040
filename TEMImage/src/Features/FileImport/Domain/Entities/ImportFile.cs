/*
 * Describes one file offered for import, with its name and extension derived from FilePath.
 */
namespace TEMImage.Features.FileImport.Domain.Entities;

public class ImportFile
{
    public string FileName => Path.GetFileName(FilePath);

    public string FileExtension => Path.GetExtension(FilePath);

    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Files start out selected.
    /// </summary>
    public bool IsSelected { get; set; } = true;
}
