using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Features.FileImport.Domain.UseCases.Interfaces;

namespace TEMImage.Features.FileImport.Domain.UseCases.Implementations;

///<inheritdoc/>
public class GetProjectLinesUseCase : IGetProjectLinesUseCase
{
    private readonly IFileAndRawDataRepository _fileRepository;

    /// <summary>
    ///  Creates a new instance of the <see cref="GetProjectLinesUseCase"/> class.
    /// </summary>
    /// <param name="fileRepository">The repository to handle files and raw data.</param>
    public GetProjectLinesUseCase(IFileAndRawDataRepository fileRepository)
    {
        _fileRepository = fileRepository;
    }

    /// <inheritdoc/>
    public Task<List<Line>> GetProjectLines(long projectId)
    {
        // Reads directly from the repository, with no filtering or sorting here.
        return _fileRepository.GetLines(projectId);
    }
}
