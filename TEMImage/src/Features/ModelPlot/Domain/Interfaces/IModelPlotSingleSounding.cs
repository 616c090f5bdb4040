namespace TEMImage.Features.ModelPlot.Domain.Interfaces;

/// <summary>
/// Port for ModelPlot: open the Single Sounding dialog focused on a station (line, station).
/// </summary>
public interface IModelPlotSingleSounding
{
    /// <summary>
    /// Opens the single-sounding dialog for the given inversion run, line and station.
    /// </summary>
    Task ShowForStationAsync(
        int projectId,
        long inversionRunId,
        int lineNumber,
        int stationNumber,
        CancellationToken ct = default);
}
