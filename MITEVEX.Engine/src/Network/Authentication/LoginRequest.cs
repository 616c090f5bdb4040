using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Network.Authentication;

/// <summary>
/// Body of the e-mail sign-in call: the address, its one-time code and where the sign-in comes from.
/// </summary>
public class LoginRequest
{
    public string Email { get; set; }
    public string OTP { get; set; }
    public int AppId { get; set; }
    public string AppVersion { get; set; }
    public string? IpAddress { get; set; }
    public string? Location { get; set; }
    public Device Device { get; set; }
}
