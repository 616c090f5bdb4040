using Microsoft.Extensions.Logging;
using TEMImage.Features.SoundingPlot.Domain.Interfaces;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Contracts.DataStacking;

namespace TEMImage.Features.SoundingPlot.Service;

/// <summary>
/// Service implementation for restacking existing stations through the stacking feature contract.
/// </summary>
public sealed class SoundingPlotStackingService : ISoundingPlotStackingService
{
    /// <summary>
    /// This source name goes to the stacking contract with every restack made from this service.
    /// </summary>
    private const string SourceName = "SoundingPlotResetStd";

    /// <summary>Measures every reset off the same phase, so a slow caller stands out by itself.</summary>
    private static readonly TimingMetric StdResetMetric =
        new("SoundingPlot", "std_reset_restack", "Reset the standard deviation of {StationCount} stations by restacking them");

    private readonly IDataStackingImportContract _stackingContract;
    private readonly ILogger<SoundingPlotStackingService>? _logger;

    /// <summary>
    /// Initializes a new instance of <see cref="SoundingPlotStackingService"/>.
    /// </summary>
    /// <param name="stackingContract">Cross-feature contract used to restack stations.</param>
    /// <param name="logger">Optional sounding plot logger.</param>
    public SoundingPlotStackingService(IDataStackingImportContract stackingContract, ILogger<SoundingPlotStackingService>? logger = null)
    {
        _stackingContract = stackingContract;
        _logger = logger;
    }

    /// <summary>
    /// Forces a restack for the given stations.
    /// </summary>
    /// <param name="stationIds">Station ids to refresh.</param>
    /// <param name="cancellationToken">Cancellation token for async work.</param>
    /// <returns>Task that completes when restacking finishes.</returns>
    public async Task RestackStationsAsync(IReadOnlyCollection<long> stationIds, CancellationToken cancellationToken = default)
    {
        // An empty set returns before anything is logged, timed or sent to the stacking contract.
        if (stationIds.Count == 0)
        {
            return;
        }

        _logger?.LogDebug("Requesting STD-reset restack for {StationCount} sounding-plot stations", stationIds.Count);
        
        var restackTiming = StdResetMetric.Start();
        await _stackingContract.StackStationsAsync(stationIds, SourceName, cancellationToken).ConfigureAwait(false);
        // The timing is logged only after the restack succeeds. If it throws or is cancelled, no
        // timing entry is written. The logger may be null.
        restackTiming.Log(_logger, stationIds.Count);
    }
}
