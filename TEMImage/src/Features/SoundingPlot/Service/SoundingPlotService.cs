using Microsoft.Extensions.Logging;
using TEMImage.Features.SoundingPlot.Presentation.ViewModels;
using TEMImage.Shared.Contracts.SoundingPlot;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Features.SoundingPlot.Domain.UseCases.Interfaces;
using TEMImage.Shared.Contracts.LupusInversion;
using TEMImage.Features.SoundingPlot.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.SoundingPlot.Service;

/// <summary>
/// App-level implementation of <see cref="ISoundingPlotServiceContract"/>: opens and
/// drives the Sounding Plot dock (an <see cref="ISoundingPlotDockHost"/> owned by the app shell).
/// </summary>
public sealed class SoundingPlotService : ISoundingPlotServiceContract
{
    private readonly ISoundingPlotDockHost _host;
    private readonly IGetSoundingLineStationIdsUseCase _lineStationIdsUseCase;
    private readonly IInversionDataFitContract _dataFit;
    private readonly IResolveDataFitStationsUseCase _resolveDataFitStations;
    private readonly ILogger<SoundingPlotService> _log;

    /// <summary>Initializes the service.</summary>
    /// <param name="host">App-owned sounding plot dock host.</param>
    /// <param name="lineStationIdsUseCase">Use case resolving stations of a survey line.</param>
    /// <param name="dataFit">Contract that reads the measured and forward data of a stored inversion.</param>
    /// <param name="resolveDataFitStations">Use case resolving the existing stations of data-fit models.</param>
    /// <param name="log">Logger.</param>
    public SoundingPlotService(
        ISoundingPlotDockHost host,
        IGetSoundingLineStationIdsUseCase lineStationIdsUseCase,
        IInversionDataFitContract dataFit,
        IResolveDataFitStationsUseCase resolveDataFitStations,
        ILogger<SoundingPlotService> log)
    {
        _host = host;
        _lineStationIdsUseCase = lineStationIdsUseCase;
        _dataFit = dataFit;
        _resolveDataFitStations = resolveDataFitStations;
        _log = log;
    }

    /// <summary>
    /// Opens the sounding plot dock and plots the given stations. Every caller states
    /// both moments for its project, so both curves are shown on open; a moment hint
    /// only picks the toolbar radio buttons.
    /// </summary>
    public async Task OpenForStationsAsync(int projectId, long[] stationIds, MomentType? moment = null)
    {
        // Duplicate ids are dropped before plotting, and a null array counts as empty. With an
        // empty array the plot command still runs with an empty station list.
        var ids = (stationIds ?? Array.Empty<long>()).Distinct().ToArray();

        // Read the open state before EnsureSoundingPlotDock, because that call opens the dock and
        // the flag would then always be true.
        var wasOpen = _host.IsSoundingPlotDockOpen;
        var vm = _host.EnsureSoundingPlotDock();

        // Both moments are switched on only for a freshly opened dock. A dock that was already
        // open keeps the checkboxes the user set.
        if (!wasOpen)
        {
            vm.ShowLow = true;
            vm.ShowHigh = true;
        }

        // The hint only picks the toolbar radio. forceExclusive is false, so the Low/High
        // checkboxes stay as they are.
        ApplyMomentHint(vm, moment, forceExclusive: false);

        await PlotStationSelectionAsync(vm, projectId, ids,
            "OpenForStations");
    }

    /// <summary>
    /// Opens the sounding plot dock in raw-data mode and plots individual raw rows.
    /// Every caller states the (project-wide) moments, so both are shown on open.
    /// </summary>
    public async Task OpenForRawAsync(int projectId, long[] rawDataIds, long[] relatedStationIds, MomentType? moment = null)
    {
        var raw = (rawDataIds ?? Array.Empty<long>()).Distinct().ToArray();

        // Read before EnsureSoundingPlotDock for the same reason as in OpenForStationsAsync.
        var wasOpen = _host.IsSoundingPlotDockOpen;
        var vm = _host.EnsureSoundingPlotDock();

        if (!wasOpen)
        {
            vm.ShowLow = true;
            vm.ShowHigh = true;
        }

        ApplyMomentHint(vm, moment, forceExclusive: false);

        await PlotRawSelectionAsync(
            vm,
            projectId,
            raw,
            relatedStationIds ?? Array.Empty<long>(),
            "OpenForRaw");
    }

    /// <summary>
    /// Replaces the plotted source when the sounding plot is already open.
    /// Does nothing when the dock is closed, so a plot the user closed is not reopened.
    /// </summary>
    public async Task<bool> TryUpdateSelectionAsync(int projectId, long[] stationIds, MomentType? moment = null)
    {
        // This lookup never opens the dock. A null result means the user closed it, and it stays
        // closed.
        var vm = _host.TryGetOpenSoundingPlotHost();

        if (vm == null)
        {
            _log.LogDebug("Sounding plot station selection update skipped: dock is closed");
            return false;
        }

        ApplyMomentHint(vm, moment, forceExclusive: false);

        // Duplicates are removed inside PlotStationSelectionAsync, so this call passes the ids
        // through unchanged.
        await PlotStationSelectionAsync(vm, projectId, stationIds ?? Array.Empty<long>(),
            "TryUpdateSelection");
        return true;
    }

    /// <summary>
    /// Clears the plot after a deletion, but only when the open dock shows the selection
    /// that was deleted. A plot of another selection — or a data fit — is left untouched.
    /// </summary>
    public async Task<bool> TryClearSelectionAsync(int projectId, long[] stationIds, long[] rawDataIds)
    {
        var vm = _host.TryGetOpenSoundingPlotHost();
        if (vm == null) return false;
        // The ids are compared as sets, so order and duplicates do not matter. For example,
        // "3,1,1" matches {1,3}.
        if (!ShowsSelection(vm, projectId, stationIds ?? Array.Empty<long>(), rawDataIds ?? Array.Empty<long>()))
        {
            _log.LogDebug("Sounding plot not cleared: it no longer shows the selection of project {ProjectId}", projectId);
            return false;
        }

        // Both inputs are emptied before the plot command runs, so it redraws an empty plot
        // instead of the deleted rows.
        vm.StationIdsText = string.Empty;
        vm.RawDataIdsText = string.Empty;
        await vm.PlotCommand.ExecuteAsync(null);
        return true;
    }

    /// <summary>
    /// Station ids take precedence. Raw ids are compared only when no station ids were given, and
    /// if both arrays are empty the result is false.
    /// </summary>
    private static bool ShowsSelection(ISoundingPlotHostViewModel vm, int projectId, long[] stationIds, long[] rawDataIds)
    {
        // A data fit replaces the station and raw selection in the inputs, so it is no longer "the selection".
        if (vm.IsShowingDataFit || vm is SoundingPlotViewModel { IsDataFitPending: true } || vm.ProjectId != projectId)
        {
            return false;
        }

        return stationIds.Length > 0
            ? ParseIds(vm.StationIdsText).SetEquals(stationIds)
            : rawDataIds.Length > 0 && ParseIds(vm.RawDataIdsText).SetEquals(rawDataIds);
    }

    /// <summary>
    /// Tokens that are blank or not numbers are skipped rather than failing. For example, "4, x,,7"
    /// gives {4,7}.
    /// </summary>
    private static HashSet<long> ParseIds(string? text) =>
        (text ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => long.TryParse(part, out var id) ? (long?)id : null)
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .ToHashSet();

    /// <summary>
    /// Replaces selected raw rows when the sounding plot is already open.
    /// Does nothing when the dock is closed, so a plot the user closed is not reopened.
    /// </summary>
    public async Task<bool> TryUpdateRawSelectionAsync(int projectId, long[] rawDataIds, long[] relatedStationIds, MomentType? moment = null)
    {
        var vm = _host.TryGetOpenSoundingPlotHost();

        if (vm == null)
        {
            _log.LogDebug("Sounding plot raw selection update skipped: dock is closed");
            return false;
        }

        ApplyMomentHint(vm, moment, forceExclusive: false);

        await PlotRawSelectionAsync(
            vm,
            projectId,
            rawDataIds ?? Array.Empty<long>(),
            relatedStationIds ?? Array.Empty<long>(),
            "TryUpdateRawSelection");
        return true;
    }

    /// <summary>Resolves the stations of a survey line and shows them in the selected moment.</summary>
    public async Task OpenForLineAsync(int projectId, int lineNumber, MomentType? moment = null)
    {
        // Nothing is opened for a line with no stations, so an empty dock never appears.
        var ids = await _lineStationIdsUseCase.ExecuteAsync(projectId, lineNumber);

        if (ids.Count == 0)
        {
            _log.LogWarning(
                "No stations found for project {ProjectId} line {LineNumber}; sounding plot not opened",
                projectId, lineNumber);
            return;
        }

        var wasOpen = _host.IsSoundingPlotDockOpen;
        var vm = _host.EnsureSoundingPlotDock();

        if (!wasOpen)
        {
            vm.ShowLow = true;
            vm.ShowHigh = true;
        }

        ApplyMomentHint(vm, moment, forceExclusive: false);

        vm.ProjectId = projectId;
        // The line's stations are joined into the input text directly. SelectionSource and
        // RawDataIdsText are reset so no earlier raw selection is plotted.
        vm.SelectionSource = SourceType.StationStack;
        vm.StationIdsText = string.Join(",", ids.Distinct());
        vm.RawDataIdsText = string.Empty;

        try
        {
            await vm.PlotCommand.ExecuteAsync(null);
            _log.LogDebug(
                "Opened sounding plot for project {ProjectId} line {LineNumber} with {StationCount} stations (moment hint {Moment})",
                projectId, lineNumber, ids.Count, moment);
        }
        catch (Exception ex)
        {
            _log.LogError(ex,
                "Failed to open sounding plot for project {ProjectId} line {LineNumber} with {StationCount} stations",
                projectId, lineNumber, ids.Count);
            // The error is rethrown after logging, so the caller still sees the failure.
            throw;
        }
    }

    /// <summary>Reads the stored big-loop inversion of a model and shows its data fit under the measured data.</summary>
    /// <param name="projectId">Project the model belongs to.</param>
    /// <param name="modelId">Model to show.</param>
    /// <param name="moment">Moment(s) to show; null keeps the selected moments.</param>
    public Task ShowModelDataFitAsync(int projectId, long modelId, MomentType? moment = null)
        => ShowModelDataFitsAsync(projectId, new[] { modelId }, moment);

    /// <summary>
    /// Reads the stored big-loop inversions of the models and shows every one of their data
    /// fits under the measured data of their stations — each moment with its own curve. A
    /// model without data fit counts as missing, like a missing raw file.
    /// </summary>
    /// <param name="projectId">Project the models belong to.</param>
    /// <param name="modelIds">Models to show.</param>
    /// <param name="moment">Moment(s) to show; null keeps the selected moments.</param>
    public async Task ShowModelDataFitsAsync(int projectId, long[] modelIds, MomentType? moment = null)
    {
        var ids = (modelIds ?? Array.Empty<long>()).Distinct().ToArray();

        // An already open dock is reused; otherwise a new one is opened.
        var wasOpen = _host.IsSoundingPlotDockOpen;
        // If the dock closes between the IsSoundingPlotDockOpen check and the lookup, the null
        // falls back to opening it again.
        var vm = wasOpen
            ? _host.TryGetOpenSoundingPlotHost() ?? _host.EnsureSoundingPlotDock()
            : _host.EnsureSoundingPlotDock();

        if (!wasOpen)
        {
            vm.ShowLow = true;
            vm.ShowHigh = true;
        }

        ApplyMomentHint(vm, moment, forceExclusive: false);

        vm.ProjectId = projectId;

        // Only the concrete view model can take data fits. Any other host is logged and skipped,
        // and no request is claimed for it.
        if (vm is not SoundingPlotViewModel concrete)
        {
            _log.LogWarning(
                "Cannot show the data fit for models {ModelIds}: sounding plot host is {HostType}, expected {ExpectedType}",
                string.Join(", ", ids), vm.GetType().Name, nameof(SoundingPlotViewModel));
            return;
        }

        // Claim the request now so a slower, older attempt cannot overwrite this one.
        var request = concrete.BeginDataFitRequest();

        // Every model gets exactly one entry, in the order of the distinct ids, including models
        // whose fit is missing.
        var modelFits = new List<ModelDataFit>(ids.Length);

        foreach (var modelId in ids)
        {
            InversionModelDataFitDto? fit;

            try
            {
                // Fits are read one model at a time. A failure on one model turns it into a
                // missing entry and does not abort the others.
                fit = await _dataFit.GetModelDataFitAsync(modelId);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Failed to read the data fit of model {ModelId}; showing it as missing", modelId);
                fit = null;
            }

            if (fit == null || fit.Moments.Count == 0)
            {
                // "missing" in the loaded-data terms: drawn as its own raw-file placeholder.
                _log.LogDebug("No data fit stored for model {ModelId}", modelId);
                // NaN as the fit value together with no curves is what marks the model as missing.
                modelFits.Add(new ModelDataFit(modelId, double.NaN, Array.Empty<DataFitCurve>()));
                continue;
            }

            // One curve is created per stored moment, and each curve keeps the station id it
            // belongs to.
            var curves = fit.Moments
                .Select(m => new DataFitCurve(m.Moment, m.Times, m.MeasuredDbdt, m.Std, m.ForwardDbdt, m.StationId))
                .ToList();

            _log.LogDebug("Showing data fit for model {ModelId} with {MomentCount} moments",
                modelId, curves.Count);

            modelFits.Add(new ModelDataFit(modelId, fit.DataFit, curves));
        }

        // If this lookup fails it returns an empty list, and the plot then falls back to the
        // models' input data.
        var stationIds = await ResolveDataFitStationsAsync(projectId, modelFits);

        // The claimed request token goes with the call, so an older request that finishes later
        // cannot overwrite this one.
        await concrete.ShowDataFitsAsync(projectId, modelFits, stationIds, request);
    }

    private async Task<IReadOnlyList<long>> ResolveDataFitStationsAsync(int projectId, IReadOnlyList<ModelDataFit> modelFits)
    {
        try
        {
            var stationIds = await _resolveDataFitStations.ExecuteAsync(projectId, modelFits);

            _log.LogDebug("Data fit of models {ModelIds} uses {StationCount} existing stations",
                string.Join(", ", modelFits.Select(fit => fit.ModelId)), stationIds.Count);

            return stationIds;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to look up the stations of models {ModelIds}; showing the model input data instead",
                string.Join(", ", modelFits.Select(fit => fit.ModelId)));
            return Array.Empty<long>();
        }
    }

    /// <summary>Shows a stored data fit only when the sounding plot dock is already open.</summary>
    /// <param name="projectId">Project the model belongs to.</param>
    /// <param name="modelId">Model to show.</param>
    /// <param name="moment">Moment(s) to show; null keeps the selected moments.</param>
    public Task<bool> TryShowModelDataFitAsync(int projectId, long modelId, MomentType? moment = null)
        => TryShowModelDataFitsAsync(projectId, new[] { modelId }, moment);

    /// <summary>Shows the stored data fits only when the sounding plot dock is already open.</summary>
    /// <param name="projectId">Project the models belong to.</param>
    /// <param name="modelIds">Models to show.</param>
    /// <param name="moment">Moment(s) to show; null keeps the selected moments.</param>
    public async Task<bool> TryShowModelDataFitsAsync(int projectId, long[] modelIds, MomentType? moment = null)
    {
        // The dock is checked before the call because ShowModelDataFitsAsync would open a closed
        // dock.
        if (!_host.IsSoundingPlotDockOpen)
        {
            return false;
        }

        await ShowModelDataFitsAsync(projectId, modelIds, moment);
        return true;
    }

    private async Task PlotStationSelectionAsync(
        ISoundingPlotHostViewModel vm,
        int projectId,
        IEnumerable<long> stationIds,
        string contextLabel)
    {
        vm.ProjectId = projectId;
        var distinctIds = (stationIds ?? Array.Empty<long>()).Distinct().ToArray();
        // The source type is set together with both id texts, so the plot never mixes a station
        // list with old raw ids.
        vm.SelectionSource = SourceType.StationStack;
        vm.StationIdsText = string.Join(",", distinctIds);
        vm.RawDataIdsText = string.Empty;

        try
        {
            await vm.PlotCommand.ExecuteAsync(null);
            _log.LogDebug("{Operation} plotted {StationCount} stations for project {ProjectId}", contextLabel, distinctIds.Length, projectId);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "{Operation} failed to plot {StationCount} stations for project {ProjectId}", contextLabel, distinctIds.Length, projectId);
            throw;
        }
    }

    private async Task PlotRawSelectionAsync(
        ISoundingPlotHostViewModel vm,
        int projectId,
        IEnumerable<long> rawDataIds,
        IEnumerable<long> relatedStationIds,
        string contextLabel)
    {
        vm.ProjectId = projectId;
        var distinctRawIds = (rawDataIds ?? Array.Empty<long>()).Distinct().ToArray();
        var stationIds = (relatedStationIds ?? Array.Empty<long>()).Distinct().ToArray();
        vm.SelectionSource = SourceType.RawStack;
        vm.RawDataIdsText = string.Join(",", distinctRawIds);
        vm.StationIdsText = string.Join(",", stationIds);

        try
        {
            // Execution is awaited when a command exists. When PlotCommand is null, the Execute
            // call on it throws, the error is logged, and it is rethrown.
            if (vm.PlotCommand is { } command)
            {
                await command.ExecuteAsync(null);
            }
            else
            {
                vm.PlotCommand.Execute(null);
            }

            _log.LogDebug("{Operation} plotted {RawRowCount} raw rows for project {ProjectId}", contextLabel, distinctRawIds.Length, projectId);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "{Operation} failed to plot {RawRowCount} raw rows for project {ProjectId}", contextLabel, distinctRawIds.Length, projectId);
            throw;
        }
    }

    /// <summary>
    /// Applies the caller's moment hint. The Low/High checkbox buttons drive
    /// <see cref="ISoundingPlotHostViewModel.SelectedMoment"/>, so the hint picks
    /// that radio; both moments stay plotted. The data-view sounding tab re-applies
    /// the project-wide moment lock on top when everything is plotted.
    /// <paramref name="forceExclusive"/> additionally flips the per-moment checkboxes
    /// for older call sites that expect the hint to win explicitly.
    /// </summary>
    private static void ApplyMomentHint(ISoundingPlotHostViewModel vm, MomentType? moment, bool forceExclusive)
    {
        if (moment is null)
            return;

        // Any value other than Low is treated as High.
        var low = moment.Value == MomentType.Low;
        vm.SelectedMoment = low ? "Low" : "High";

        if (forceExclusive)
        {
            // Only in forceExclusive mode does the hint turn the other moment's curve off. For
            // example, a Low hint sets ShowLow true and ShowHigh false.
            vm.ShowLow = low;
            vm.ShowHigh = !low;
        }
    }
}
