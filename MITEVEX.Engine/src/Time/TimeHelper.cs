using System.Net.Http;
using System.Runtime.InteropServices;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Time;

/// <summary>
/// Reads the time of several exchange servers from the Date header of their public time calls and
/// takes the median of the valid ones as the oracle time.
/// </summary>
public class TimeHelper
{
    public const string OracleSource = "IxnorenOracle";

    private static readonly (string Source, string Url)[] _timeSources =
    [
        ("Bybit", "https://api.bybit.com/v5/market/time"),
        ("OKX", "https://www.okx.com/api/v5/public/time"),
        ("Kraken", "https://api.kraken.com/0/public/Time"),
        ("Deribit", "https://www.deribit.com/api/v2/public/get_time"),
    ];

    private readonly ILogger _logger;
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly Dictionary<string, RttSamplingBuffer> _roundTrips = _timeSources.ToDictionary(source => source.Source, _ => new RttSamplingBuffer());

    public TimeHelper(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// A source whose time differs from the oracle by more than this is out of sync.
    /// </summary>
    public int AcceptibleTimeDifferenceMilliseconds => 1000;

    public async Task<SWOracleTime> GetSWOracleTime()
    {
        var constituents = await Task.WhenAll(_timeSources.Select(source => GetServerTime(source.Source, source.Url)));
        var result = new SWOracleTime
        {
            Constituents = constituents.ToList(),
            InvalidTimes = constituents.Where(x => !x.Valid).ToList()
        };

        var deltas = constituents.Where(x => x.Valid).Select(x => x.TimestampDeltaMilliseconds!.Value).Order().ToList();
        if (deltas.Count > 0)
        {
            long median = deltas[deltas.Count / 2];
            var pcNow = DateTime.UtcNow;
            result.OracleTime = new TimeDataDTO
            {
                Source = OracleSource,
                ServerTimeUTC = pcNow.AddMilliseconds(median),
                PCClockTimeUTC = pcNow,
                OracleDeltaMilliseconds = 0,
                TimestampDeltaMilliseconds = median,
                Valid = true
            };
            foreach (var constituent in result.Constituents.Where(x => x.Valid))
            {
                constituent.OracleDeltaMilliseconds = constituent.TimestampDeltaMilliseconds - median;
            }
        }
        return result;
    }

    /// <summary>
    /// Oracle time less PC time in milliseconds, so a positive value means the PC is behind. Zero
    /// when no source answered.
    /// </summary>
    public async Task<long> GetMilliSecondsDifferenceBetweenSWOracleAndPC()
    {
        var oracle = await GetSWOracleTime();
        return oracle.OracleTime?.TimestampDeltaMilliseconds ?? 0;
    }

    /// <summary>
    /// Moves the PC clock by the given difference. Only Windows lets a process do this.
    /// </summary>
    public static bool SetPCDateTimeUsingDiff(long millisecondsDifference)
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }
        var target = DateTime.UtcNow.AddMilliseconds(millisecondsDifference);
        var systemTime = new SystemTime
        {
            Year = (ushort)target.Year,
            Month = (ushort)target.Month,
            DayOfWeek = (ushort)target.DayOfWeek,
            Day = (ushort)target.Day,
            Hour = (ushort)target.Hour,
            Minute = (ushort)target.Minute,
            Second = (ushort)target.Second,
            Milliseconds = (ushort)target.Millisecond
        };
        return SetSystemTime(ref systemTime);
    }

    private async Task<TimeDataDTO> GetServerTime(string source, string url)
    {
        var result = new TimeDataDTO { Source = source };
        try
        {
            var sent = DateTime.UtcNow;
            using var response = await _httpClient.GetAsync(url);
            var received = DateTime.UtcNow;
            await _roundTrips[source].AddAsync((received - sent).TotalMilliseconds);
            if (response.Headers.Date is { } serverTime)
            {
                // The header has whole seconds; the PC time is taken half way through the call.
                var pcTime = sent.AddTicks((received - sent).Ticks / 2);
                result.ServerTimeUTC = serverTime.UtcDateTime;
                result.PCClockTimeUTC = pcTime;
                result.TimestampDeltaMilliseconds = (long)(serverTime.UtcDateTime - pcTime).TotalMilliseconds;
                result.Valid = true;
            }
        }
        catch (Exception exception)
        {
            await _logger.LogDebugMessageOnce($"Could not read the time of {source}: {exception.Message}");
        }
        result.RttStats = _roundTrips[source].GetStats();
        result.RttStats.HttpRequestorId = source;
        if (Enum.TryParse<ExchangeName>(source, true, out var exchangeName))
        {
            result.RttStats.ExchangeName = exchangeName;
        }
        return result;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemTime
    {
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetSystemTime(ref SystemTime systemTime);
}
