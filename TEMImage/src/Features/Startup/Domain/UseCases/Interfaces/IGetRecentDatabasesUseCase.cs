namespace TEMImage.Features.Startup.Domain.UseCases.Interfaces;

/// <summary>
/// Contract for retrieving recent workspace (project) paths.
/// </summary>
public interface IGetRecentDatabasesUseCase
{
    /// <summary>
    /// Returns recent workspace paths in MRU order.
    /// </summary>
    IReadOnlyList<string> Execute();
}
