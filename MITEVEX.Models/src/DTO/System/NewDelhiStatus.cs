/*
 * Holds status records for a trading server: a snapshot of process and server metrics, a key
 * naming one endpoint, and an update event that carries the connection state with a snapshot or an
 * error text. Each nullable metric in the snapshot has its own sample time.
 */
using System;

namespace MITEVEX.Models.DTO.System;


public sealed record NewDelhiStatusSnapshot
{
    public int    NewDelhiId          { get; init; }
    public DateTime CapturedAtUtc     { get; init; }
    public string BinaryVersion       { get; init; }

    /// <summary>
    /// Paired with CpuSampledAtUtc, which is kept apart from CapturedAtUtc and so can differ from
    /// it.
    /// </summary>
    public decimal? ProcessCpuPercent   { get; init; }
    public DateTime? CpuSampledAtUtc    { get; init; }

    public decimal? WorkingSetMiB       { get; init; }
    public DateTime? MemorySampledAtUtc { get; init; }

    public decimal? ServerCpuPercent    { get; init; }
    public DateTime? ServerCpuSampledAtUtc { get; init; }

    public int? LoadedAccounts { get; init; }
    public int? OpenPositions  { get; init; }
    public int? RunningAlgos   { get; init; }
}

/// <summary>Key identifying one logical trading-server endpoint.</summary>
public sealed record NewDelhiStatusTarget(int OwnerId, int NewDelhiId, string Endpoint);

/// <summary>Status event for one target.</summary>
public sealed record NewDelhiStatusUpdate(
    NewDelhiStatsConnectionState State,
    NewDelhiStatusSnapshot?      Snapshot  = null,
    string?                      Error     = null,
    TimeSpan                     AgeAtReceipt = default)
{
    /// <summary>
    /// Snapshot stays null and AgeAtReceipt stays TimeSpan.Zero.
    /// </summary>
    public static NewDelhiStatusUpdate Errored(string error) => new(NewDelhiStatsConnectionState.Error, Error: error);
}
