/*
 * State of one socket subscription: its message and resubscription counts, timings, and the JSON
 * it subscribes and unsubscribes with.
 */
namespace MITEVEX.Models.DTO.Socket;

/// <summary>
/// One subscription of a web socket and whether it is active.
/// </summary>
public record BosSocketSubscriptionDTO
{
    public string SubscriptionId { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// IsPrivate and MarkedForUnsubscription are nullable, so either can be left unset.
    /// </summary>
    public bool? IsPrivate { get; set; }
    public bool? MarkedForUnsubscription { get; set; }
    public int MessageCount { get; set; }
    public int ReSubscriptionCount { get; set; }
    public DateTime LastMessageReceivedUTC { get; set; }
    public DateTime LastSubscriptionSentUTC { get; set; }
    public DateTime LastActivatedUTC { get; set; }
    public TimeSpan SubscriptionTime { get; set; }
    public string SubscribeJson { get; set; }
    public string UnSubscribeJson { get; set; }
}
