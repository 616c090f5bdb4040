namespace TEMImage.Features.FileImport.Domain.Entities;

/// <summary>
/// Summary of an "Import files into project" run (additive merge with renumbering).
/// </summary>
public sealed record ImportIntoProjectSummary(
    int FilesImported,
    int RecordsImportedWithoutLine,
    int RecordsInExistingCoverage,
    IReadOnlyList<string> FileErrors,
    IReadOnlyList<StationRenumbering> Renumberings,
    IReadOnlyList<string> Warnings);
