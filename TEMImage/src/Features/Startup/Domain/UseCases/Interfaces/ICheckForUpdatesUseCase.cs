using TEMImage.Features.Startup.Domain.Interfaces;

namespace TEMImage.Features.Startup.Domain.UseCases.Interfaces;

/// <summary>
/// Contract for workspace-level update checks and cached status.
/// </summary>
public interface ICheckForUpdatesUseCase
{
    /// <summary>
    /// Runs an update check and refreshes the cached status.
    /// </summary>
    Task ExecuteAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the current update status, including any cached result.
    /// </summary>
    Task<StartupUpdateStatus> GetStatusAsync(CancellationToken ct = default);
}
