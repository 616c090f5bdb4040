namespace TEMImage.Features.Startup.Domain.UseCases.Interfaces;

/// <summary>
/// Contract for initializing startup flow per current application state.
/// </summary>
public interface IInitializeStartupUseCase
{
    /// <summary>
    /// Determines whether the welcome screen should be shown (false for console automation mode).
    /// Does not open a database, show dialogs, or start update checks.
    /// </summary>
    /// <returns>True if the welcome dialog should be displayed; false for automation / console flows.</returns>
    bool Execute();
}
