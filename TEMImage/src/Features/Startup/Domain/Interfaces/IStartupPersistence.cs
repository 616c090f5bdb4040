namespace TEMImage.Features.Startup.Domain.Interfaces;

/// <summary>
/// Inferface for persistence of dialogs in a startup experience
/// </summary>
public interface IStartupPersistence
{
    /// <summary>
    /// Checks and marks if the application has opened before
    /// </summary>
    /// <returns>If this is the first time the user is opening the application</returns>
    public bool CheckAndMarkHasOpenedBefore();
}
