/*
 * Contract for exporters of one inversion's model. Each reports its format metadata and whether a
 * folder must be chosen instead of a file, and the export returns a Result wrapping a collection
 * of strings.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.Export.Domain.Interfaces;

public interface IModelExporter
{
    string FormatName { get; }
    string FileExtension { get; }
    string DescriptionKey { get; }
    bool RequiresFolderSelection { get; }
    Task<Result<ICollection<string>>> ExportModelAsync(string path, long inversionId, CancellationToken ct = default);
}
