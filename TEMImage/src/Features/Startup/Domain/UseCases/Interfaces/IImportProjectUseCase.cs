namespace TEMImage.Features.Startup.Domain.UseCases.Interfaces;

/// <summary>
/// Contract for opening project import flow.
/// </summary>
public interface IImportProjectUseCase
{
    /// <summary>
    /// Opens the import flow; true when it completes.
    /// </summary>
    Task<bool> ExecuteAsync(CancellationToken ct = default);
}
