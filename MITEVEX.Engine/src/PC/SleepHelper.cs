using System.Diagnostics;
using System.Text.RegularExpressions;
using MITEVEX.Models.Enums;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.PC;

/// <summary>
/// Reads whether the computer is set to sleep, and notices when it wakes up: a clock that jumps
/// well past a short timer's period means the process was suspended.
/// </summary>
public class SleepHelper : ISleepHelper, IDisposable
{
    private static readonly TimeSpan _tick = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan _suspendedAfter = TimeSpan.FromSeconds(30);

    private readonly ILogger _logger;
    private readonly Timer _timer;
    private DateTime _lastTickUtc = DateTime.UtcNow;

    public event EventHandler? ComputerWokeUpAfterSleep;

    public SleepHelper(ILogger logger)
    {
        _logger = logger;
        _timer = new Timer(OnTick, null, _tick, _tick);
    }

    /// <summary>
    /// Raises the wake-up event as if the computer had just woken.
    /// </summary>
    public void TriggerWakeUp() => ComputerWokeUpAfterSleep?.Invoke(this, EventArgs.Empty);

    Task<(bool?, int, ACLineStatus)> ISleepHelper.ComputerIsSetToSleep() => ComputerIsSetToSleep();

    /// <summary>
    /// The sleep setting for the current power source. ComputerIsSetToSleep is null where it
    /// cannot be read; SleepAfterSeconds is 0 when the computer never sleeps.
    /// </summary>
    public async Task<(bool? ComputerIsSetToSleep, int SleepAfterSeconds, ACLineStatus ACLineStatus)> ComputerIsSetToSleep()
    {
        var acLineStatus = PowerStateHelper.GetPowerStatus();
        int? sleepAfterSeconds = null;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // powercfg lists the idle sleep time in seconds, the AC value first.
                var output = await Run("powercfg", "/q SCHEME_CURRENT SUB_SLEEP STANDBYIDLE");
                var values = Regex.Matches(output, @"0x([0-9a-fA-F]{8})\s*$", RegexOptions.Multiline).Select(x => Convert.ToInt32(x.Groups[1].Value, 16)).ToList();
                if (values.Count >= 2)
                {
                    sleepAfterSeconds = acLineStatus == ACLineStatus.Offline ? values[^1] : values[^2];
                }
            }
            else if (OperatingSystem.IsMacOS())
            {
                // pmset gives the idle sleep time in minutes for the current source.
                var match = Regex.Match(await Run("pmset", "-g"), @"^\s*sleep\s+(\d+)", RegexOptions.Multiline);
                if (match.Success)
                {
                    sleepAfterSeconds = int.Parse(match.Groups[1].Value) * 60;
                }
            }
        }
        catch (Exception exception)
        {
            await _logger.LogDebugMessageOnce($"Could not read the sleep setting: {exception.Message}");
        }
        return sleepAfterSeconds == null ? (null, 0, acLineStatus) : (sleepAfterSeconds > 0, sleepAfterSeconds.Value, acLineStatus);
    }

    private static async Task<string> Run(string fileName, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true })!;
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return output;
    }

    private void OnTick(object? state)
    {
        var now = DateTime.UtcNow;
        var gap = now - _lastTickUtc;
        _lastTickUtc = now;
        if (gap > _suspendedAfter)
        {
            TriggerWakeUp();
        }
    }

    public void Dispose() => _timer.Dispose();
}
