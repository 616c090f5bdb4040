/*
 * Passes the first-run question to the persistence layer's check-and-mark call and returns its
 * boolean unchanged, adding no logic of its own.
 */
using TEMImage.Features.Startup.Domain.Interfaces;
using TEMImage.Features.Startup.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Startup.Domain.UseCases.Implementations;

public sealed class InitializeStartupUseCase : IInitializeStartupUseCase
{
    private readonly IStartupPersistence _persistence;

    public InitializeStartupUseCase(IStartupPersistence persistence)
    {
        _persistence = persistence;
    }

    public bool Execute()
    {
        return _persistence.CheckAndMarkHasOpenedBefore();
    }
}
