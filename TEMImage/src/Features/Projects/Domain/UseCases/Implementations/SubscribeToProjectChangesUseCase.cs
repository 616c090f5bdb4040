/*
 * Registers a change handler with the project repository after rejecting a null handler. The
 * IDisposable the repository returns is handed back to the caller as is.
 */
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Projects.Domain.UseCases.Implementations;

/// <summary>
/// Forwards the project change subscription to the project repository.
/// </summary>
public sealed class SubscribeToProjectChangesUseCase : ISubscribeToProjectChangesUseCase
{
    private readonly IProjectRepository _repository;

    public SubscribeToProjectChangesUseCase(IProjectRepository repository)
    {
        _repository = repository;
    }

    public IDisposable Subscribe(Action handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        return _repository.Subscribe(handler);
    }
}
