/*
 * Turns one TimeDataDTO into bindable values for a time-sync row: the raw oracle and system deltas
 * in milliseconds, a signed display string for each, and a status level for each. The constructor
 * fills everything once. UpdateSystemDelta later refreshes only the system-side values and leaves
 * the oracle fields as first set. Status always copies the system status, never the oracle one.
 */
namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.TimeSync;

using global::System;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Models.DTO.System;
using MITEVEX.Core.ViewModels.ViewModels;

public partial class TimeSyncNannyViewModelItem : ViewModelBase
{
  [ObservableProperty] private string? source;
  [ObservableProperty] private DateTime? serverTimeUTC;
  [ObservableProperty] private DateTime? pCClockTimeUTC;
  [ObservableProperty] private long? oracleDelta;
  [ObservableProperty] private long? systemDelta;
  [ObservableProperty] private string? oracleDeltaDisplay;
  [ObservableProperty] private string? systemDeltaDisplay;
  [ObservableProperty] private string? pCDeltaDisplay;
  [ObservableProperty] private NannyStatusLevel oracleStatus;
  [ObservableProperty] private NannyStatusLevel systemStatus;
  [ObservableProperty] private NannyStatusLevel status;

  public TimeSyncNannyViewModelItem(TimeDataDTO dto)
  {
    Source = dto.Source;
    ServerTimeUTC = dto.ServerTimeUTC;
    PCClockTimeUTC = dto.PCClockTimeUTC;
    OracleDelta = dto.OracleDeltaMilliseconds;
    SystemDelta = dto.TimestampDeltaMilliseconds;

    OracleDeltaDisplay = FormatDelta(OracleDelta);
    SystemDeltaDisplay = FormatDelta(SystemDelta);
    // The PC delta is the system delta with its sign flipped, so a system delta of +250 shows the
    // PC delta as "-250ms".
    PCDeltaDisplay = FormatDelta(InvertDelta(SystemDelta));

    OracleStatus = GetStatus(OracleDelta);
    SystemStatus = GetStatus(SystemDelta);
    Status = SystemStatus;
  }

  public void UpdateSystemDelta(long? systemDelta)
  {
    SystemDelta = systemDelta;
    SystemDeltaDisplay = FormatDelta(SystemDelta);
    PCDeltaDisplay = FormatDelta(InvertDelta(SystemDelta));
    SystemStatus = GetStatus(SystemDelta);
    Status = SystemStatus;
  }

  private static string FormatDelta(long? deltaMilliseconds)
  {
    if (!deltaMilliseconds.HasValue)
    {
      return string.Empty;
    }

    var delta = deltaMilliseconds.Value;
    if (Math.Abs(delta) < 1000)
    {
      // Under one second the value prints as signed whole milliseconds, so 250 gives "+250ms" and
      // 0 gives "0ms".
      return $"{delta:+#;-#;0}ms";
    }

    var seconds = delta / 1000.0;
    // One second or more prints as signed seconds with at most one decimal, so -1540 gives
    // "-1.5s".
    return $"{seconds:+0.#;-0.#;0}s";
  }

  private static long? InvertDelta(long? deltaMilliseconds)
  {
    return deltaMilliseconds.HasValue ? -deltaMilliseconds.Value : null;
  }

  private static NannyStatusLevel GetStatus(long? deltaMilliseconds)
  {
    if (!deltaMilliseconds.HasValue)
    {
      return NannyStatusLevel.Unknown;
    }

    var magnitude = Math.Abs(deltaMilliseconds.Value);
    // Thresholds apply to the magnitude. Under 1000 is Ok, 1000 up to 2999 is Warning, and 3000 or
    // more is Fatal, so -2500 gives Warning.
    if (magnitude < 1000)
    {
      return NannyStatusLevel.Ok;
    }
    if (magnitude < 3000)
    {
      return NannyStatusLevel.Warning;
    }
    return NannyStatusLevel.Fatal;
  }
}
