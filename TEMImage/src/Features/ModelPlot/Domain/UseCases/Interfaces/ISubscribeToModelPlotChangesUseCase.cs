namespace TEMImage.Features.ModelPlot.Domain.UseCases.Interfaces;

/// <summary>
/// Subscribes to model-plot visibility change notifications.
/// </summary>
public interface ISubscribeToModelPlotChangesUseCase
{
    /// <summary>
    /// Dispose the returned handle to stop receiving visibility changes; the bool carries the new
    /// visibility.
    /// </summary>
    IDisposable Execute(Action<bool> handler);
}
