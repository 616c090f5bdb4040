namespace MITEVEX.Models.DTO.Socket;

/// <summary>
/// A web socket was created or disposed.
/// </summary>
public class BosSocketConstructedOrDestructed
{
    public Guid BosSocketId { get; set; }
    public bool Constructed { get; set; }
}
