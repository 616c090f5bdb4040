namespace MITEVEX.Models.DTO.Socket;

/// <summary>
/// One subscription of a web socket and whether it is active.
/// </summary>
public record BosSocketSubscriptionDTO
{
    public string SubscriptionId { get; set; }
    public bool IsActive { get; set; }
}
