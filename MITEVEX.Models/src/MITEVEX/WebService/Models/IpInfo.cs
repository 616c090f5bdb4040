namespace MITEVEX.WebService.Models;

/// <summary>
/// The public IP address and where it is, as the IP lookup service reports them. Successful is set
/// by the caller only when the lookup worked.
/// </summary>
public class IpInfo
{
    public string? Ip { get; set; }
    public string? City { get; set; }
    public string? Region { get; set; }
    public string? Country { get; set; }
    public string? Timezone { get; set; }
    public bool Successful { get; set; }
}
