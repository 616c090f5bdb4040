/*
 * Pairs a license text with its state; neither starts null.
 */
using System.Text.Json;

namespace LicenseSystem.NetAPI;
public sealed class LicenseCheckInBackup
{
    public string LicenseText { get; set; } = string.Empty;
    public LicenseState State { get; set; } = new();
}
