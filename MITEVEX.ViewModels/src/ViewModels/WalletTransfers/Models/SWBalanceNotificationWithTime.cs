using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.ViewModels.WalletTransfers.Models;

/// <summary>
/// Wraps a balance notification with the time it was received.
/// </summary>
public class SWBalanceNotificationWithTime(SWBalanceNotification swBalanceNotification)
{
    /// <summary>
    /// Gets the balance notification that was applied.
    /// </summary>
    public SWBalanceNotification SWBalanceNotification { get; } = swBalanceNotification;

    /// <summary>
    /// Gets the UTC time of the notification.
    /// </summary>
    public DateTime NotificationTime { get; } = DateTime.UtcNow;
}
