namespace TEMImage.Features.Startup.Domain.UseCases.Interfaces;

/// <summary>
/// Contract for open-database journey.
/// </summary>
public interface IOpenDatabaseUseCase
{
    /// <summary>
    /// Runs the open-database journey with the picker's default start directory.
    /// </summary>
    Task<bool> ExecuteAsync(CancellationToken ct = default);
    /// <summary>
    /// Same journey, but the picker starts in the given directory.
    /// </summary>
    Task<bool> ExecuteAsync(string defaultDirectory, CancellationToken ct = default);
}
