namespace TEMImage.Features.Startup.Domain.UseCases.Interfaces;

/// <summary>
/// Contract for dismissing the in-window welcome screen and continuing with no workspace open.
/// </summary>
public interface IContinueWithoutDatabaseUseCase
{
    /// <summary>
    /// Closes the welcome screen without opening a database; main shell stays active.
    /// </summary>
    void Execute();
}
