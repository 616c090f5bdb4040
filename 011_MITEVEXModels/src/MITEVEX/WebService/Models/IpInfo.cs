namespace MITEVEX.WebService.Models;

/// <summary>
/// This machine's public address and place as an IP lookup gives them. Successful is set only
/// when the lookup answered.
/// </summary>
public class IpInfo
{
    public string? Ip { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }
    public bool Successful { get; set; }
}
