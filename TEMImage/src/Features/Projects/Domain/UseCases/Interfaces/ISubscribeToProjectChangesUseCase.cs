/*
 * Registers a parameterless change handler and returns an IDisposable handle.
 */
namespace TEMImage.Features.Projects.Domain.UseCases.Interfaces;

public interface ISubscribeToProjectChangesUseCase
{
    IDisposable Subscribe(Action handler);
}
