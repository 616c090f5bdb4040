namespace TEMImage.Features.LineIntervals.Domain.Interfaces;

public interface ILineConfigActivationRepository
{
    /// <summary>
    /// Sets <paramref name="configId"/> as the active configuration for its project.
    /// </summary>
    Task ActivateConfigAsync(long configId, CancellationToken ct = default);

    /// <summary>
    /// Refreshes the project's currently active configuration. A no-op when the project has no
    /// active configuration.
    /// </summary>
    Task RefreshActiveConfigAsync(long projectId, CancellationToken ct = default);

    /// <summary>
    /// Leaves the project without an active configuration.
    /// </summary>
    Task ClearActiveConfigAsync(long projectId, CancellationToken ct = default);
}
