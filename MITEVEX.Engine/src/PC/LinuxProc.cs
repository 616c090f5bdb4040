/*
 * Reads CPU time counters from Linux /proc text files. A thread's stat file becomes elapsed CPU
 * time using a lazily queried clock tick rate, and the first line of /proc/stat is summed into
 * busy, total and iowait tick counts.
 */
using System.Globalization;

namespace MITEVEX.Engine.PC;

internal static class LinuxProc
{
    /// <summary>
    /// Falls back to 100 ticks per second when the query throws or returns a non-positive value.
    /// </summary>
    private static readonly Lazy<long> _clockTicksPerSecond = new(static () => {
        try {
            // _SC_CLK_TCK
            long ticks = CpuNativeMethods.sysconf(2);
            return ticks > 0 ? ticks : 100;
        }
        catch (Exception) {
            return 100;
        }
    });

    public static bool TryReadThreadCpuTime(string statPath, out TimeSpan cpuTime) {
        cpuTime = TimeSpan.Zero;
        string stat = File.ReadAllText(statPath);
        // The command name is in parentheses and may contain spaces or ')', so parsing starts
        // after the last ')'; the +2 skips it and the following space.
        int commandEnd = stat.LastIndexOf(')');
        if (commandEnd < 0) {
            return false;
        }

        string[] fields = stat[(commandEnd + 2)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Counting from the state field after the name, fields[11] and fields[12] are utime and
        // stime in clock ticks.
        if (fields.Length < 13
            || !ulong.TryParse(fields[11], NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong utimeTicks)
            || !ulong.TryParse(fields[12], NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong stimeTicks)) {
            return false;
        }

        cpuTime = TimeSpan.FromSeconds((utimeTicks + stimeTicks) / (double)_clockTicksPerSecond.Value);
        return true;
    }

    public static bool TryReadMachineCpuTimes(out MachineCpuTimes times) {
        times = default;
        using var reader = new StreamReader("/proc/stat");
        string? line = reader.ReadLine();
        if (line == null || !line.StartsWith("cpu ", StringComparison.Ordinal)) {
            return false;
        }

        // At most eight columns are kept, and unparsable ones count as 0.
        ulong[] values = line[4..].Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Take(8)
            .Select(static x => ulong.TryParse(x, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong value) ? value : 0UL)
            .ToArray();
        if (values.Length < 4) {
            return false;
        }

        ulong total = 0;
        foreach (ulong value in values) {
            total += value;
        }

        // Idle adds the fourth and fifth columns. For example, a total of 1000 with 700 and 50
        // there gives 250 busy.
        ulong idle = values[3] + (values.Length > 4 ? values[4] : 0);
        ulong iowait = values.Length > 7 ? values[7] : 0;
        times = new MachineCpuTimes(total - idle, total, iowait);
        return true;
    }
}
