using System.Security.Cryptography;
using System.Text;

namespace LicenseSystem.NetAPI.MachineInfo;

/// <summary>
/// Identifies the computer by its operating system's machine id and its name, joined by the given
/// separator.
/// </summary>
public sealed class DefaultMachineId : IMachineIdentifier
{
    private readonly string _separator;

    public DefaultMachineId(string separator)
    {
        _separator = separator;
    }

    public string GetIdentifier()
    {
        // The machine id is hashed so the raw system value never leaves the computer.
        var machineId = ReadOperatingSystemMachineId();
        var hashedId = string.IsNullOrWhiteSpace(machineId)
                           ? string.Empty
                           : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(machineId.Trim())));
        return string.Join(_separator, hashedId, Environment.MachineName);
    }

    private static string? ReadOperatingSystemMachineId()
    {
        if (OperatingSystem.IsWindows())
        {
            return Microsoft.Win32.Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
        }

        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            if (File.Exists(path))
            {
                return File.ReadAllText(path);
            }
        }

        return null;
    }
}
