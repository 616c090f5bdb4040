using MITEVEX.Models.Enums;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace MITEVEX.Engine.PC;

/// <summary>
/// Determines whether the device is on AC power (mains) or running on battery.
/// Supports Windows and macOS.
/// </summary>
public static class PowerStateHelper
{
    /// <summary>
    /// Returns the current AC line status of the device.
    /// </summary>
    public static ACLineStatus GetPowerStatus()
    {
        // Only Windows and macOS are probed; every other platform reports Unknown.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return GetWindowsPowerStatus();

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            return GetMacPowerStatus();

        return ACLineStatus.Unknown;
    }

    #region Windows

    /// <summary>
    /// PowerState is a class, so it is marshalled as a pointer to its fields, matching the pointer
    /// the Win32 function takes. The bool return maps the Win32 BOOL.
    /// </summary>
    [DllImport("Kernel32", EntryPoint = "GetSystemPowerStatus")]
    private static extern bool GetSystemPowerStatusByRef(PowerState sps);

    /// <summary>
    /// Windows-specific implementation
    /// </summary>
    private static ACLineStatus GetWindowsPowerStatus()
    {
        try
        {
            var powerState = new PowerState();
            // A false return means the call failed, and the result is Unknown.
            if (GetSystemPowerStatusByRef(powerState))
            {
                return powerState.ACLineStatus;
            }
        }
        catch (Exception)
        {
            // Fall through to Unknown
        }
        return ACLineStatus.Unknown;
    }

    /// <summary>
    /// Win32 PowerState
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class PowerState
    {
        /// <summary>
        /// Field order and sizes follow the Win32 SYSTEM_POWER_STATUS layout. The unread private
        /// fields only reserve space, and reordering them changes which bytes each field receives.
        /// </summary>
        public ACLineStatus ACLineStatus;
        private byte BatteryFlag;
        private byte BatteryLifePercent;
        private byte Reserved1;
        private int BatteryLifeTime;
        private int BatteryFullLifeTime;
    }
    #endregion

    #region macOS

    /// <summary>
    /// macOS-specific implementation using pmset command
    /// </summary>
    private static ACLineStatus GetMacPowerStatus()
    {
        try
        {
            // Use pmset to check power source
            using (var process = Process.Start(new ProcessStartInfo
            {
                FileName = "pmset",
                Arguments = "-g ps",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }))
            {
                if (process != null)
                {
                    // Standard output is read to the end before waiting, so a child that fills the
                    // pipe cannot block its own exit.
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    // A nonzero exit, or output that names neither source, falls through to
                    // system_profiler.
                    if (process.ExitCode == 0)
                    {
                        // Output format: "Now drawing from 'AC Power'" or "Now drawing from 'Battery Power'"
                        if (output.Contains("AC Power"))
                            return ACLineStatus.Online;

                        // Checked after AC Power, so output that names both reports Online.
                        if (output.Contains("Battery Power"))
                            return ACLineStatus.Offline;
                    }
                }
            }

            // Fallback: Try using system_profiler (plist to JSON conversion)
            using (var process = Process.Start(new ProcessStartInfo
            {
                FileName = "system_profiler",
                Arguments = "SPPowerDataType -json",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }))
            {
                if (process != null)
                {
                    var jsonOutput = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    if (process.ExitCode == 0)
                    {
                        // Parse JSON using System.Text.Json (native to .NET 10)
                        try
                        {
                            using var document = JsonDocument.Parse(jsonOutput);
                            var root = document.RootElement;

                            // Navigate to SPPowerDataType array
                            if (root.TryGetProperty("SPPowerDataType", out var powerDataArray) &&
                                powerDataArray.GetArrayLength() > 0)
                            {
                                var firstElement = powerDataArray[0];

                                // Navigate to sppower_ac_charger_information
                                if (firstElement.TryGetProperty("sppower_ac_charger_information", out var acCharger) &&
                                    acCharger.TryGetProperty("sppower_ac_charger_connected", out var connected))
                                {
                                    // Any value other than exactly Yes, including a JSON null,
                                    // counts as Offline. A non-string value throws and ends in
                                    // Unknown.
                                    var connectedStr = connected.GetString();
                                    return connectedStr == "Yes" ? ACLineStatus.Online : ACLineStatus.Offline;
                                }
                            }
                        }
                        catch (JsonException)
                        {
                            // JSON parse failed, continue to Unknown
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // Fall through to Unknown
        }

        return ACLineStatus.Unknown;
    }

    #endregion
}
