namespace TEMImage.Shared.Contracts.LupusInversion;

/// <summary>
/// Provides inversion-run + model-coordinate data to LupusDialog's model-node
/// map overlay (display subscriber) and to ProgressStatus when raising a
/// <see cref="ModelDataUpdatedEvent"/>.
/// </summary>
public interface IModelNodeDataContract
{
    /// <summary>
    /// Each run's model count is fetched separately, per inversion run id.
    /// </summary>
    Task<IReadOnlyList<InversionRunInfoDto>> GetAllInversionRunsAsync(CancellationToken ct = default);
    Task<int> GetModelCountForInversionAsync(long inversionRunId, CancellationToken ct = default);
    /// <summary>
    /// The bool reports whether the rename took effect.
    /// </summary>
    Task<bool> RenameInversionRunAsync(long inversionRunId, string newName, CancellationToken ct = default);
    /// <summary>
    /// Disposing the returned handle ends the subscription.
    /// </summary>
    IDisposable SubscribeToInversionRunChanges(Action handler);
    Task<IReadOnlyList<ModelCoordinateDto>> GetModelCoordinatesForInversionAsync(long inversionRunId, CancellationToken ct = default);
}
