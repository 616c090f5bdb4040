/*
 * Exposes one constant that names this source "FileImport".
 */
namespace TEMImage.Features.FileImport.Data;

public class FileImportDatabaseSource
{
    public const string SourceName = "FileImport";
}
