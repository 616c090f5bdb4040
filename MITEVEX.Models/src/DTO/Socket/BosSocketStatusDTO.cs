/*
 * Snapshot of one socket's connection flags, reconnection count, subscriptions and queue load.
 */
namespace MITEVEX.Models.DTO.Socket;

/// <summary>
/// State and traffic of one exchange web socket.
/// </summary>
public record BosSocketStatusDTO
{
    public Guid SocketId { get; set; }
    public bool IsConnected { get; set; }
    public bool IsAuthenticated { get; set; }
    public bool IsOnline { get; set; }
    public bool IsOpen { get; set; }
    public DateTime? LastMessageTimestampUTC { get; set; }
    public int ReConnectionCount { get; set; }
    /// <summary>
    /// Subscriptions starts as an empty list, not null.
    /// </summary>
    public List<string> Subscriptions { get; set; } = new();
    public int MessageQueueCount { get; set; }
    /// <summary>
    /// Each per-minute count pairs with a queue length: MessagesInLastMinute with
    /// MessageQueueCount, and DataPacketsInLastMinute with DataQueueCount.
    /// </summary>
    public int MessagesInLastMinute { get; set; }
    public int DataQueueCount { get; set; }
    public int DataPacketsInLastMinute { get; set; }
    public int SubscriptionsSentCount { get; set; }
    public int UnSubscriptionsSentCount { get; set; }
    public double AverageMessageDelayOnQueue { get; set; }
}
