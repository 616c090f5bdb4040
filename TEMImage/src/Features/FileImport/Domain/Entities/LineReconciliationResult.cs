namespace TEMImage.Features.FileImport.Domain.Entities;

/// <summary>
/// Captures the categorization of Lines discovered during the scan across already known, new, and extended lines.
/// </summary>
public sealed record LineReconciliationResult(
    IReadOnlyList<Line> NewLines,
    IReadOnlyList<Line> KnownLines,
    IReadOnlyList<Line> ExtendedLines,
    IReadOnlyList<string> Renumberings,
    IReadOnlyList<string> Errors);
