/*
 * Takes a handler for data stack change notifications and returns an IDisposable that the caller
 * holds.
 */
using TEMImage.Features.DataPlot.Domain.Entities;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;

public interface ISubscribeToDataStackChangesUseCase
{
    IDisposable Execute(Action<DataStackChangeNotification> handler);
}
