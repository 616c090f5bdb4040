/*
 * Lets callers register a handler for model-change notifications from the repository. They stop
 * listening by disposing the returned object.
 */
using System;
using TEMImage.Features.ModelPlot.Domain.Interfaces;
using TEMImage.Features.ModelPlot.Domain.UseCases.Interfaces;

namespace TEMImage.Features.ModelPlot.Domain.UseCases.Implementations;

public sealed class SubscribeToModelPlotChangesUseCase : ISubscribeToModelPlotChangesUseCase
{
    private readonly IModelPlotDataRepository _repository;

    public SubscribeToModelPlotChangesUseCase(IModelPlotDataRepository repository)
    {
        _repository = repository;
    }

    public IDisposable Execute(Action<bool> handler)
    {
        // A null handler throws here, before the repository is reached.
        ArgumentNullException.ThrowIfNull(handler);
        // The subscription's lifetime is whatever the repository's returned IDisposable controls.
        return _repository.SubscribeToModelChanges(handler);
    }
}
