namespace MITEVEX.WebService.Models;

/// <summary>
/// Which machine details the sign-in service wants in the device id.
/// </summary>
public class DeviceComponents
{
    public bool MachineName { get; set; }
    public bool UserName { get; set; }
    public bool OSDescription { get; set; }
    public bool ProcessorCount { get; set; }
}
