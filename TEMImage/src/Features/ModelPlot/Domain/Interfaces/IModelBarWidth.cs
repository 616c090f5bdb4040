using TEMImage.Features.ModelPlot.Domain.Entities;

namespace TEMImage.Features.ModelPlot.Domain.Interfaces;

/// <summary>
/// Persists the user's bar width preference per project (nullable integer bar_width column).
/// NULL means auto-calculate from profile distance density.
/// </summary>
public interface IModelBarWidth
{
    /// <summary>
    /// Null means no width has been saved, so the plot works it out.
    /// </summary>
    Task<double?> GetBarWidthAsync(int projectId, CancellationToken ct = default);
    /// <summary>
    /// Source is passed back in BarWidthChanged so a sender can skip its own echo.
    /// </summary>
    Task SaveBarWidthAsync(int projectId, double barWidth, object? source = null, CancellationToken ct = default);

    /// <summary>
    /// Raised after a bar width is committed. <c>Source</c> is the caller-supplied opaque identifier
    /// (nullable). The long-lived in-app <c>EditLineDialog</c> subscribes here so its bar-width field
    /// stays in sync when the plot control mutates the projectId's saved width on a separate dialog
    /// instance.
    /// </summary>
    event EventHandler<ModelBarWidthChangeEventArgs>? BarWidthChanged;
}
