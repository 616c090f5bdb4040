using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Network.Authentication;

/// <summary>
/// Body of the guest sign-in call. Key is the app's guest key.
/// </summary>
public class GuestLoginRequest
{
    public string Key { get; set; }
    public int AppId { get; set; }
    public string AppVersion { get; set; }
    public string? IpAddress { get; set; }
    public string? Location { get; set; }
    public Device Device { get; set; }
}
