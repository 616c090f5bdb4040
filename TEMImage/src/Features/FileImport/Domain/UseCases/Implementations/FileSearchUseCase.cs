using TEMImage.Features.FileImport.Domain.Interfaces;

namespace TEMImage.Features.FileImport.Domain.UseCases.Implementations;

/// <summary>
/// The usecase for searching data files accross directories.
/// </summary>
public class FileSearchUseCase
{
    /// <summary>
    /// Thin wrapper; search rules such as extensions and recursion live in the service.
    /// </summary>
    private readonly IFileSearchService _fileSearchService;

    /// <summary>
    /// Creates a new instance of the <see cref="FileSearchUseCase"/> class.
    /// </summary>
    public FileSearchUseCase(IFileSearchService fileSearchService)
    {
        _fileSearchService = fileSearchService;
    }

    /// <summary>
    /// Finds all STB files in a file directory.
    /// </summary>
    /// <param name="path">The path of the directory</param>
    /// <returns>A list of STB file paths.</returns>
    public List<string> FindStbFiles(string path)
    {
        // Returns the service's list unchanged, including its order.
        return _fileSearchService.FindStbFiles(path);
    }

    /// <summary>
    /// Finds all line files in a file directory.
    /// </summary>
    /// <param name="path">The path of the directory.</param>
    /// <returns>A list of line file paths.</returns>
    public List<string> FindLineFiles(string path)
    {
        return _fileSearchService.FindLineFiles(path);
    }

    /// <summary>
    /// Finds all model files in a model file directory.
    /// </summary>
    /// <param name="path">The path of the directory.</param>
    /// <returns>A list of model file paths.</returns>
    public List<string> FindModelFiles(string path)
    {
        // The path here points at a model file directory, not the data directory used by the other
        // searches.
        return _fileSearchService.FindModelFiles(path);
    }
}
