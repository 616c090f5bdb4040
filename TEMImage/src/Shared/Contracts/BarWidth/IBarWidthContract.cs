namespace TEMImage.Shared.Contracts.BarWidth;

/// <summary>
/// Starting cross-feature contract for sharing project bar width between plot and system features.
/// </summary>
public interface IBarWidthContract
{
    /// <summary>
    /// Gets the persisted project bar width, or null when not set.
    /// </summary>
    Task<double?> GetBarWidthAsync(long projectId, CancellationToken ct = default);

    /// <summary>
    /// Saves project bar width.
    /// </summary>
    Task SaveBarWidthAsync(object? source, int projectId, double barWidth, CancellationToken ct = default);

    /// <summary>
    /// Raised after a bar width change has been persisted.
    /// </summary>
    event EventHandler<BarWidthChangedEventArgs> BarWidthChanged;
}
