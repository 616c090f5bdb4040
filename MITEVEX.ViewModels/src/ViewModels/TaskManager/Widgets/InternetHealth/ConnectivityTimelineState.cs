/*
 * Connectivity timeline states, with a confirming step before offline.
 */
namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;

public enum ConnectivityTimelineState
{
    Loading,
    Online,
    Unstable,
    ConfirmingOffline,
    Offline
}
