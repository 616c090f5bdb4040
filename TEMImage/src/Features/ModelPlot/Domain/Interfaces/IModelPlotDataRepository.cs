using TEMImage.Shared.Sections;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Plot.ModelPlot.Entities;
using TEMImage.Features.ModelPlot.Domain.Entities;

namespace TEMImage.Features.ModelPlot.Domain.Interfaces;

/// <summary>
/// Repository for fetching model data for the ModelPlot.
/// Implementation should be injected from the UI layer with actual SQLite data access.
/// </summary>
public interface IModelPlotDataRepository
{
    /// <summary>
    /// Raised when the repository's cached model data is invalidated.
    /// </summary>
    event Action? CacheInvalidated;

    /// <summary>
    /// Gets a station plot model by ID.
    /// </summary>
    Task<StationPlotModel> GetModelByIdAsync(long stationModelId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all station models for a given section (site/line).
    /// </summary>
    Task<IEnumerable<StationPlotModel>> GetModelsBySectionAsync(PlotSection section,
        long inversionRunId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets min and max DOI values for color scale.
    /// </summary>
    Task<(double? DoiMin, double? DoiMax)> GetDoiMinMax(
        long projectId,
        PlotSection section = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets min and max resistivity values for color scale.
    /// </summary>
    Task<(double? ProfileMin, double? ProfileMax)> GetProfileMinMax(
        long projectId,
        PlotSection section = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets min and max elevation values for color scale.
    /// </summary>
    Task<(double? ElevationMin, double? ElevationMax)> GetElevationMinMax(
        long projectId,
        PlotSection section = null,
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// A null inversionRunId does not filter by run.
    /// </summary>
    Task<IEnumerable<StationPlotModel>> GetModelsByStationStackAsync(
        long stationStackId,
        long? inversionRunId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// As above, with models for one line.
    /// </summary>
    Task<IEnumerable<StationPlotModel>> GetModelsByLineAsync(
        long lineId,
        long? inversionRunId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// As above, with models for the whole project.
    /// </summary>
    Task<IEnumerable<StationPlotModel>> GetModelsByProjectAsync(
        long projectId,
        long? inversionRunId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets project sections for a given project and navigation mode.
    /// </summary>
    Task<IReadOnlyList<PlotSection>> GetProjectSectionsAsync(
        long projectId,
        SectionNavigationMode mode,
        CancellationToken cancellationToken = default,
        double? distanceMeters = null);

    /// <summary>
    /// Gets inversion runs for a given project and optional line context.
    /// </summary>
    Task<IReadOnlyList<ModelInversionRunInfo>> GetInversionRunsForContextAsync(
        long projectId,
        PlotSection section,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Subscribe to model data changes. Starts observing if not already active.
    /// Connection is opened lazily when the first handler is added and disposed when the last is removed.
    /// </summary>
    /// <param name="handler">Called with true if the change affects the current project.</param>
    IDisposable SubscribeToModelChanges(Action<bool> handler);

    /// <summary>
    /// Returns the latest modification timestamp for models matching the given project and line.
    /// Used by passive RefreshModelDataServer calls (line change) to check for actual changes before reloading.
    /// </summary>
    Task<DateTime?> GetLatestModelTimestampAsync(
        long projectId, int? lineId, int? lineNumber, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the first valid section for a specific inversion. Walks line + project coordinates
    /// and returns the first line_id or line_number that has at least one model_coordinate linked
    /// to the inversion. Used in `AllForInversion` mode when the user explicitly selects a specific
    /// inversion (e.g. via a deep link or session restore). Returns null if no line has model data.
    /// </summary>
    Task<PlotSection> GetFirstSectionForInversionAsync(
        long projectId, long inversionRunId, CancellationToken cancellationToken = default);
}
