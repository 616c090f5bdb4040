/*
 * Signal levels for internet health: inactive, good, warning or error.
 */
namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;

public enum ConnectivitySignalState
{
    Inactive,
    Good,
    Warning,
    Error
}
