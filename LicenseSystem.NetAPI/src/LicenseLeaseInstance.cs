/*
 * Holds one process's entry in a lease: its id, process identity and last-seen time.
 */
namespace LicenseSystem.NetAPI;

public sealed class LicenseLeaseInstance
{
    public Guid InstanceId { get; set; }
    public int ProcessId { get; set; }
    public DateTime ProcessStartedUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
}
