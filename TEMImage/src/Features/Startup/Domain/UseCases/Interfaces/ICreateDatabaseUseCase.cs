namespace TEMImage.Features.Startup.Domain.UseCases.Interfaces;

/// <summary>
/// Contract for create-database journey.
/// </summary>
public interface ICreateDatabaseUseCase
{
    /// <summary>
    /// Runs the create-database journey; true when a workspace was created.
    /// </summary>
    Task<bool> ExecuteAsync(CancellationToken ct = default);
}
