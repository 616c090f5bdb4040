using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Shared.Types;
namespace TEMImage.Features.FileImport.Domain.UseCases.Interfaces;

public interface IImportLineFileUseCase
{
    /// <summary>
    /// Parses the line file without saving; the error side of the result carries a list of messages
    /// rather than a single error.
    /// </summary>
    Result<IReadOnlyList<Line>, List<string>> ValidateLineFile(string path);

    /// <summary>
    /// Persists the parsed line file to the given project.
    /// </summary>
    Task SaveLinesToDatabase(IReadOnlyList<Line> lines, long projectId);
}
