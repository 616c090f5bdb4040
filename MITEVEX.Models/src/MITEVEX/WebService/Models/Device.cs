namespace MITEVEX.WebService.Models;

/// <summary>
/// This computer as the sign-in service knows it: a hash of the requested machine details.
/// </summary>
public class Device
{
    public string DeviceIdHash { get; set; }
    public DeviceComponents Components { get; set; }
}
