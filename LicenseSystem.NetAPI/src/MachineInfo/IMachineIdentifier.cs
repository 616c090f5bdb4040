namespace LicenseSystem.NetAPI.MachineInfo;

/// <summary>
/// Names this computer to the licence server; a checked-out licence is bound to it.
/// </summary>
public interface IMachineIdentifier
{
    string GetIdentifier();
}
