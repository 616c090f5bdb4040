using MITEVEX.Models.DTO.Private;

namespace MITEVEX.ViewModels.ViewModels.WalletTransfers.Models;

/// <summary>
/// Pairs a balance DTO with the time of the most recent notification.
/// </summary>
public class SWBalanceDTOWithNotificationTime(SWBalanceDTO swBalanceDTO, DateTime notificationTime)
{
    /// <summary>
    /// Gets the balance DTO.
    /// </summary>
    public SWBalanceDTO SWBalanceDTO { get; } = swBalanceDTO;

    /// <summary>
    /// Gets the time of the notification.
    /// </summary>
    public DateTime NotificationTime { get; } = notificationTime;
}
