/*
 * Passes a change handler to the data stack repository and returns the repository's subscription
 * object unchanged. The caller owns that IDisposable and decides when to dispose it. This class
 * keeps no reference to the handler.
 */
using System;
using TEMImage.Features.DataPlot.Domain.Entities;
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;

namespace TEMImage.Features.DataPlot.Domain.UseCases.Implementations;

/// <summary>
/// Registers a handler for <see cref="DataStackChangeNotification"/> raised by the data stack repository.
/// </summary>
public sealed class SubscribeToDataStackChangesUseCase : ISubscribeToDataStackChangesUseCase
{
    private readonly IDataStackRepository _repository;

    public SubscribeToDataStackChangesUseCase(IDataStackRepository repository)
    {
        _repository = repository;
    }

    public IDisposable Execute(Action<DataStackChangeNotification> handler)
    {
        return _repository.SubscribeToStackChanges(handler);
    }
}
