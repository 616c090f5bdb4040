namespace MITEVEX.Core.ViewModels.ViewModels.Docking;

/// <summary>
/// Defines the contract for a dockable tool's runnable content
/// </summary>
public interface IDockableContent
{
    /// <summary>
    /// Initialize the dockable content
    /// </summary>
    Task InitializeAsync();

    /// <summary>
    /// Start the dockable content
    /// </summary>
    Task StartAsync();

    /// <summary>
    /// Stop the dockable content
    /// </summary>
    Task StopAsync();

    /// <summary>
    /// Pause the dockable content
    /// </summary>
    Task PauseAsync() => Task.CompletedTask;

    /// <summary>
    /// Resume the dockable content
    /// </summary>
    Task ResumeAsync() => Task.CompletedTask;
}
