using TEMImage.Features.ProfilePlot.Domain.Entities;

namespace TEMImage.Features.ProfilePlot.Domain.Interfaces;

/// <summary>
/// Project-scoped bar width for the Profile bar plot.
/// </summary>
public interface IProfileBarWidth
{
    /// <summary>
    /// Null means no width has been saved for this project.
    /// </summary>
    Task<double?> GetBarWidthAsync(int projectId, CancellationToken ct = default);
    /// <summary>
    /// The source is passed on with the change event, so a sender can recognise and skip its own
    /// updates.
    /// </summary>
    Task SaveBarWidthAsync(int projectId, double barWidth, object? source = null, CancellationToken ct = default);

    /// <summary>
    /// Raised after a width is saved, carrying the project, width and source.
    /// </summary>
    event EventHandler<ProfileBarWidthChangeEventArgs>? BarWidthChanged;
}
