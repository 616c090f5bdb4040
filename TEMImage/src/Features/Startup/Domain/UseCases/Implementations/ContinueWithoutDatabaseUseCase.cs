/*
 * Lets startup carry on without a database by only dismissing the welcome overlay; no workspace is
 * opened or created here.
 */
using TEMImage.Features.Startup.Domain.Interfaces;
using TEMImage.Features.Startup.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Startup.Domain.UseCases.Implementations;

public sealed class ContinueWithoutDatabaseUseCase : IContinueWithoutDatabaseUseCase
{
    private readonly IStartupWelcomeOverlay _welcomeOverlay;

    public ContinueWithoutDatabaseUseCase(IStartupWelcomeOverlay welcomeOverlay)
    {
        _welcomeOverlay = welcomeOverlay;
    }

    public void Execute()
    {
        _welcomeOverlay.Dismiss();
    }
}
