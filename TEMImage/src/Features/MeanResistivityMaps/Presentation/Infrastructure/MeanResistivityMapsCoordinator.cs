using System.Collections.Concurrent;
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;
using TEMImage.Features.MeanResistivityMaps.Domain.Interfaces;
using TEMImage.Features.MeanResistivityMaps.Service.Interfaces;
using TEMImage.Features.MeanResistivityMaps.Service.Models;
using TEMImage.Shared.Types;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Contracts.Workspace;
using TEMImage.Shared.Events.Events.LupusInversion;
using TEMImage.Shared.Events.Events.MeanResistivityMaps;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.UI.Settings;
using TEMImage.Lang;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Logging;

namespace TEMImage.Features.MeanResistivityMaps.Presentation.Infrastructure;

public sealed class MeanResistivityMapsCoordinator : IMeanResistivityMapsCoordinator
{
    private readonly IMeanResistivityMapBuilder _builder;
    private readonly IResistivityGridSetRepository _gridRepo;
    private readonly IMapRasterLayerService _mapRasterLayer;
    private readonly IDispatcher _dispatcher;
    private readonly IEventSystem _events;
    private readonly IInversionRunOptionsProvider _optionsProvider;
    private readonly ICreateResistivityMapsDialogPort _dialogPort;
    private readonly IMessageDialog _dialogs;
    private readonly IDialog<MeanResistivityMapsProgressDialogInfo> _progressDialog;
    private readonly ISettingReader<ModelUnitSettings> _modelUnitSettings;
    private readonly ILogger<MeanResistivityMapsCoordinator> _logger;

    /// <summary>
    /// One map build per parent inversion run can be in flight, so the progress
    /// dialog's cancel button can target the matching build. An inversion may
    /// change while a long mesh/render build is under way: the progress thread
    /// reads this from arbitrary threads, hence concurrent.
    /// </summary>
    private readonly ConcurrentDictionary<long, CancellationTokenSource> _activeBuildCtsByInversionRunId = new();

    /// <summary>
    /// Loads of saved grids are cancellable independently of rebuilds too.
    /// Keyed by the saved grid set, so two grid sets of the same run can be
    /// opened and their progress dialogs cancelled individually.
    /// </summary>
    private readonly ConcurrentDictionary<long, CancellationTokenSource> _activeLoadCtsByGridSetId = new();

    /// <summary>
    /// Rendered layer colors per saved grid set (GridSetId → layers), so
    /// re-selecting a grid set redisplays its map AND color scale instantly
    /// without re-rendering. Entries drop on a color scale change and in
    /// ClearAll, together with the sibling maps below.
    /// </summary>
    private readonly Dictionary<long, IReadOnlyList<MeanResistivityMapLayer>> _renderedLayerCache = new();

    /// <summary>
    /// Payloads currently on display, keyed by grid set: the input for
    /// recoloring when the color scale changes. Cached AND freshly rendered
    /// grids register here, so a later color scale change can recolor a grid
    /// that had not been selected yet (the model interlevel unit changed).
    /// </summary>
    private readonly Dictionary<long, MeanResistivityGridPayload> _displayedPayloads = new();

    /// <summary>
    /// Layers live like the sibling maps: only the selected layer per grid
    /// set is registered with the map control. The index remembers the
    /// last-shown layer per grid set so a recolor restores it.
    /// </summary>
    private readonly Dictionary<long, int> _displayedLayerIndices = new();

    /// <summary>
    /// Bumped on every color scale change; workers check it to detect that
    /// their rendered result is stale and a recolor is already under way.
    /// </summary>
    private int _colorScaleGeneration;
    private CancellationTokenSource? _recolorCts;

    private IReadOnlyList<MeanResistivityMapLayer> _layers = Array.Empty<MeanResistivityMapLayer>();
    private MeanResistivityMapLayer? _selectedLayer;
    private long? _currentGridSetId;

    public event Action<IReadOnlyList<MeanResistivityMapLayer>>? LayersChanged;
    public event Action<MeanResistivityMapLayer?>? SelectedLayerChanged;
    public event Action<string>? ProgressChanged;
    public event Action<long>? GridSetCreated;
    public event Action<long, MeanResistivityGridPayload>? GridSetSaved;

    public IReadOnlyList<MeanResistivityMapLayer> Layers => _layers;
    public MeanResistivityMapLayer? SelectedLayer => _selectedLayer;
    public long? ActiveGridSetId => _currentGridSetId;

    public MeanResistivityMapsCoordinator(
        IMeanResistivityMapBuilder builder,
        IResistivityGridSetRepository gridRepo,
        IMapRasterLayerService mapRasterLayer,
        IDispatcher dispatcher,
        IEventSystem events,
        IInversionRunOptionsProvider optionsProvider,
        ICreateResistivityMapsDialogPort dialogPort,
        IMessageDialog dialogs,
        IDialog<MeanResistivityMapsProgressDialogInfo> progressDialog,
        IWorkspacePathProviderContract workspacePath,
        ISettingReader<ModelUnitSettings> modelUnitSettings,
        ILogger<MeanResistivityMapsCoordinator> logger)
    {
        _builder = builder;
        _gridRepo = gridRepo;
        _mapRasterLayer = mapRasterLayer;
        _dispatcher = dispatcher;
        _events = events;
        _optionsProvider = optionsProvider;
        _dialogPort = dialogPort;
        _dialogs = dialogs;
        _progressDialog = progressDialog;
        _modelUnitSettings = modelUnitSettings;
        _logger = logger;

        _events.Subscribe<MeanResistivityMapsCreateRequestedEvent>(this, OnCreateRequested);
        _events.Subscribe<InversionDeletedEvent>(this, OnInversionDeleted);

        // New project → the previous project's run/grid set ids are meaningless,
        // so the map set must not persist across it.
        workspacePath.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(IWorkspacePathProviderContract.CurrentPath)) return;
            // A build still running against the new project could otherwise
            // post its progress/result after the reset and leak into it.
            CancelActiveBuilds();
            _dispatcher.Post(ClearAll);
        };
    }

    /// <summary>
    /// Shows the progress dialog again after it was closed while the matching
    /// grid build is still running (possibly a load of a different level than
    /// the one being viewed); otherwise the build would continue invisibly.
    /// Returns false when nothing matching is in flight.
    /// Called by the control when its progress section becomes visible.
    /// </summary>
    public bool TryShowProgressWindow(long inversionRunId, long? gridSetId = null)
    {
        // When a grid set id is given, only the loads table is checked and the run id is ignored.
        // Without it, only the run's build is checked.
        if (gridSetId is { } gridSetIdValue)
        {
            if (!_activeLoadCtsByGridSetId.ContainsKey(gridSetIdValue)) return false;
            ShowProgressDialog(inversionRunId, gridSetId);
            return true;
        }

        if (!_activeBuildCtsByInversionRunId.ContainsKey(inversionRunId)) return false;
        ShowProgressDialog(inversionRunId, null);
        return true;
    }

    /// <summary>
    /// Whether a background map/grid operation matching the owner level is in
    /// flight — used as the close guard by its owners so the running build (and
    /// its progress dialog) is not lost to a window close.
    /// </summary>
    public bool HasActiveOperation(long inversionRunId, long? gridSetId = null)
    {
        if (gridSetId is { } gridSetIdValue)
        {
            return _activeLoadCtsByGridSetId.ContainsKey(gridSetIdValue);
        }

        return _activeBuildCtsByInversionRunId.ContainsKey(inversionRunId);
    }

    /// <summary>
    /// Cancels the running map/grid operation matching the owner level (both
    /// the build watcher and the computing thread observe the token; no-op when
    /// none is in flight) — driven by the progress window's cancel button.
    /// </summary>
    public void RequestCancel(long inversionRunId, long? gridSetId = null)
    {
        if (gridSetId is { } gridSetIdValue)
        {
            if (_activeLoadCtsByGridSetId.TryGetValue(gridSetIdValue, out var loadCts))
            {
                loadCts.Cancel();
            }
            return;
        }

        if (_activeBuildCtsByInversionRunId.TryGetValue(inversionRunId, out var buildCts))
        {
            buildCts.Cancel();
        }
    }

    private void OnInversionDeleted(object? sender, InversionDeletedEvent e)
    {
        // A build could still be running on the about-to-be-gone data: stop it
        // before the cascade frees its tables.
        RequestCancel(e.InversionRunId);
    }

    private void ShowProgressDialog(long inversionRunId, long? gridSetId)
    {
        _dispatcher.Post(() =>
        {
            var activeWindow = GetActiveWindow();
            // With no window to parent the dialog to, nothing is shown and the job continues
            // without a dialog.
            if (activeWindow is null) return;
            _progressDialog.ShowDialog(
                activeWindow,
                new MeanResistivityMapsProgressDialogInfo(inversionRunId, gridSetId));
        });
    }

    /// <summary>
    /// This is async void because it is an event handler. Every failure must be caught here, or it
    /// would crash the process.
    /// </summary>
    private async void OnCreateRequested(object? sender, MeanResistivityMapsCreateRequestedEvent e)
    {
        try
        {
            var options = await _optionsProvider.GetOptionsAsync().ConfigureAwait(false);
            // With no inversion runs there is nothing to build from, so the user is told to run an
            // inversion first. The wording depends on the model unit.
            if (options.Count == 0)
            {
                await _dispatcher.PostAsync(() => _dialogs.ShowAsync(
                    Resources.MeanRes_NoInversionData,
                    _modelUnitSettings.CurrentModelUnit() == ModelUnit.Conductivity
                        ? Resources.MeanRes_RunInversionFirstConductivity
                        : Resources.MeanRes_RunInversionFirst));
                return;
            }

            // The suggested name must be unique under its own inversion run
            // only; grid sets of OTHER runs may share names freely.
            var existingNames = new List<string>();
            // Names are gathered from every offered run. Each run is queried on its own, so a run
            // with many grid sets adds one repository round trip each.
            foreach (var option in options)
            {
                var setsOfRun = await _gridRepo.GetSummariesByInversionRunAsync(option.InversionRunId)
                    .ConfigureAwait(false);
                existingNames.AddRange(setsOfRun.Select(s => s.Name));
            }

            // A child window must be parented to a Window → cross to the UI
            // thread, but the expensive part of the whole flow (rebuild + save)
            // must not block it: the dialog only collects the request, the
            // build then runs here on the calling thread.
            var request = await _dispatcher.InvokeAsync(() =>
                _dialogPort.ShowAsync(options, existingNames, e.InversionRunId));
            // A null request means the dialog was cancelled.
            if (request is null) return;
            await BuildMapsAsync(request).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to create mean-resistivity maps (requested inversion run {InversionRunId})",
                e.InversionRunId);
            await _dispatcher.PostAsync(() => _dialogs.ShowAsync(
                Resources.MeanRes_FailedToCreate,
                ex.Message));
        }
    }

    private static readonly TimingMetric MapBuildMetric = new(
        "MeanResistivityMaps", "map_build",
        "Built {LayerCount} mean-resistivity map layers for inversion run {InversionRunId} using {Method}");

    private static readonly TimingMetric SavedGridRenderMetric = new(
        "MeanResistivityMaps", "saved_grid_render",
        "Rendered {LayerCount} layers of saved grid set {GridSetId}",
        LogLevel.Debug,
        TimeSpan.FromSeconds(5));

    public async Task<(bool Success, long? SavedGridSetId)> BuildMapsAsync(
        MeanResistivityMapRequest request,
        CancellationToken ct = default)
    {
        var buildTiming = MapBuildMetric.Start();
        _logger.LogDebug(
            "Building mean-resistivity maps for inversion run {InversionRunId} using {Method} at {ResolutionMeters} m",
            request.InversionRunId,
            request.Method,
            request.GridResolutionMeters);

        var buildCts = new CancellationTokenSource();
        // A second build for the same run overwrites the entry. After that, the cancel button
        // reaches only the newest build.
        _activeBuildCtsByInversionRunId[request.InversionRunId] = buildCts;

        // Opening the dialog (empty) right away so the user sees that a rebuild
        // is running — the first events fill it in.
        ShowProgressDialog(request.InversionRunId, null);

        // The dialog starts indeterminate until the builder reports a layer total.
        var currentStatus = Resources.MeanRes_StartingGridBuild;
        var currentProgress = 0.0;
        var isIndeterminate = true;
        var currentLayer = 0;
        var totalLayers = 0;
        RaiseMapBuildProgress(
            request.InversionRunId,
            ProcessState.Running,
            currentStatus,
            currentProgress,
            isIndeterminate,
            currentLayer,
            totalLayers);

        void ReportTiledProgress(string? message)
        {
            currentStatus = string.IsNullOrWhiteSpace(message) ? Resources.MeanRes_Working : message;
            // The raw message, which can be null, goes to ProgressChanged. Only the dialog status
            // falls back to the generic working text.
            ReportProgress(message!);
            RaiseMapBuildProgress(
                request.InversionRunId,
                ProcessState.Running,
                currentStatus,
                currentProgress,
                isIndeterminate,
                currentLayer,
                totalLayers);
        }

        void ReportLayerProgress(int current, int total)
        {
            currentLayer = current;
            totalLayers = total;
            // Example: layer 3 of 12 gives 25.0 %. A total of zero or less gives 0 and switches
            // the dialog to indeterminate, so there is no division by zero.
            currentProgress = total > 0 ? (double)current / total * 100.0 : 0.0;
            isIndeterminate = total <= 0;
            RaiseMapBuildProgress(
                request.InversionRunId,
                ProcessState.Running,
                currentStatus,
                currentProgress,
                isIndeterminate,
                currentLayer,
                totalLayers);
        }

        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, buildCts.Token);
        var combinedCt = linkedCts.Token;
        try
        {
            var progress = new Progress<string>(ReportTiledProgress);
            // The generation pairs this build with ITS meshes: a color scale
            // change during the build keeps its stale layers out of the cache.
            var buildGeneration = Volatile.Read(ref _colorScaleGeneration);
            var result = await _builder.BuildAsync(
                request, progress, ReportLayerProgress, combinedCt).ConfigureAwait(false);

            // A cancelled build must not leak late chunks into the coordinator:
            // everything after each completed await is only applied while still
            // current (the UI thread serializes all layer/selection updates, so
            // this pre-check plus post-callback re-check close the race).
            await _dispatcher.PostAsync(() =>
            {
                if (combinedCt.IsCancellationRequested) return Task.CompletedTask;
                ApplyLayers(result.Layers);
                return Task.CompletedTask;
            });
            // If cancellation came after the post, this aborts before saving, so a cancelled build
            // persists nothing.
            combinedCt.ThrowIfCancellationRequested();

            long? savedGridId = null;
            // Saving happens only for a named request with at least one payload layer. An empty or
            // whitespace name builds a display-only map.
            if (!string.IsNullOrWhiteSpace(request.GridName) && result.Payload.Layers.Count > 0)
            {
                ReportTiledProgress(Resources.MeanRes_SavingGridStack);
                var gridSetId = await _gridRepo.SaveAsync(
                    request.InversionRunId,
                    request.GridName,
                    result.Payload);
                savedGridId = gridSetId;
                ReportTiledProgress(Resources.MeanRes_GridStackSaved);
                if (savedGridId is { } id)
                {
                    _logger.LogInformation(
                        "Saved the maps of inversion run {InversionRunId} as grid set {GridSetId}",
                        request.InversionRunId,
                        id);
                    // The saved grid is THE rendered data: share the mesh
                    // colors with the (immediately followed) grid load, and
                    // only if no color scale change happened since this layout
                    // was built — otherwise the load refetches.
                    await _dispatcher.PostAsync(() =>
                    {
                        // Caching needs two things: the build is still live, and no color change
                        // happened since buildGeneration was read. Otherwise the following load
                        // renders fresh instead of reusing outdated colors.
                        if (!combinedCt.IsCancellationRequested
                            && buildGeneration == Volatile.Read(ref _colorScaleGeneration))
                        {
                            _renderedLayerCache[id] = result.Layers;
                        }
                        return Task.CompletedTask;
                    });
                    combinedCt.ThrowIfCancellationRequested();
                    // Only signals that something was SAVED — listeners must not
                    // touch the display: a background save must not override
                    // another level's display (app-wide visibility state).
                    GridSetSaved?.Invoke(id, result.Payload);
                }
                // Only signals that a grid SET now exists: the control refreshes
                // its set list (e.g. behind the create window) but still must not
                // override the currently shown grid set.
                GridSetCreated?.Invoke(request.InversionRunId);
            }

            buildTiming.Log(_logger, result.Layers.Count, request.InversionRunId, request.Method);

            RaiseMapBuildProgress(
                request.InversionRunId,
                ProcessState.Finished,
                currentStatus,
                100.0,
                false,
                totalLayers > 0 ? totalLayers : currentLayer,
                totalLayers,
                null);

            // Success means at least one layer was built, whether or not it was saved.
            return (result.Layers.Count > 0, savedGridId);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation(
                "Mean-resistivity map build for inversion run {InversionRunId} was cancelled after {ElapsedMs} ms",
                request.InversionRunId,
                buildTiming.ElapsedMs);
            // Pushed from here (no awaits, so nothing late follows) to reach the
            // progress window through the event system before its close flag
            // could be overtaken.
            RaiseMapBuildProgress(
                request.InversionRunId,
                ProcessState.Cancelled,
                Resources.Lupus_StatusCanceled,
                0,
                true,
                0,
                0,
                null);
            return (false, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Mean-resistivity map build for inversion run {InversionRunId} failed at layer {CurrentLayer} of {TotalLayers}",
                request.InversionRunId,
                currentLayer,
                totalLayers);
            RaiseMapBuildProgress(
                request.InversionRunId,
                ProcessState.Failed,
                ex.Message,
                currentProgress,
                isIndeterminate,
                currentLayer,
                totalLayers,
                null);
            return (false, null);
        }
        finally
        {
            // Removes by key alone, so if a second build of the same run replaced the entry, this
            // build's exit also drops the newer build's source.
            _activeBuildCtsByInversionRunId.TryRemove(request.InversionRunId, out _);
            // An empty message clears any status text left on subscribers.
            ReportProgress(string.Empty);
        }
    }

    /// <summary>
    /// Renders a previously saved grid set exactly as saved (no massaging),
    /// reporting the same progress events as a fresh build.
    /// </summary>
    public async Task<bool> LoadSavedGridAsync(
        long inversionRunId,
        long gridSetId,
        MeanResistivityGridPayload payload,
        CancellationToken ct = default)
    {
        // This is set before any await, so a later load of another grid set overrides it. The
        // checks on the UI thread then discard this load's results.
        _currentGridSetId = gridSetId;

        // Already rendered during this run: redisplay the cached colors
        // instantly (no re-render). Updates via LayersChanged — no progress
        // window needed — and the layer re-registration is bounded to the
        // CURRENT grid set: background loads of other grid sets must not
        // override the app-wide display state.
        if (_renderedLayerCache.TryGetValue(gridSetId, out var cachedLayers)
            && cachedLayers.Count > 0)
        {
            return await _dispatcher.InvokeAsync(() =>
            {
                if (ct.IsCancellationRequested) return Task.FromResult(false);
                // The user may have switched to another grid set while this marshaled over, so
                // stale cached layers are not applied.
                if (_currentGridSetId != gridSetId) return Task.FromResult(false);
                ApplyLayers(cachedLayers);
                // A color scale change after this point recolors the shown
                // payload — register it so the recolor path knows the grid.
                _displayedPayloads[gridSetId] = payload;
                return Task.FromResult(true);
            });
        }

        var renderTiming = SavedGridRenderMetric.Start();
        // One load per grid set can be cancelled independently.
        var loadCts = new CancellationTokenSource();
        _activeLoadCtsByGridSetId[gridSetId] = loadCts;

        ShowProgressDialog(inversionRunId, gridSetId);

        var currentStatus = Resources.MeanRes_LoadingSavedGrid;
        var currentProgress = 0.0;
        var isIndeterminate = payload.Layers.Count <= 0;
        var currentLayer = 0;
        var totalLayers = payload.Layers.Count;
        RaiseMapBuildProgress(
            inversionRunId,
            ProcessState.Running,
            currentStatus,
            currentProgress,
            isIndeterminate,
            currentLayer,
            totalLayers,
            gridSetId);

        void ReportLoadProgress(int current, int total)
        {
            currentLayer = current;
            totalLayers = total;
            currentProgress = total > 0 ? (double)current / total * 100.0 : 0.0;
            isIndeterminate = total <= 0;
            RaiseMapBuildProgress(
                inversionRunId,
                ProcessState.Running,
                currentStatus,
                currentProgress,
                isIndeterminate,
                currentLayer,
                totalLayers,
                gridSetId);
        }

        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, loadCts.Token);
        var combinedCt = linkedCts.Token;
        try
        {
            // The generation is read before rendering, so a color change that happens during the
            // render is detected afterwards.
            var renderGeneration = Volatile.Read(ref _colorScaleGeneration);
            var layers = await _builder.RenderFromPayloadAsync(payload, ReportLoadProgress, combinedCt)
                .ConfigureAwait(false);

            // A cancelled load must not leak late chunks into the control:
            // everything after each completed await is only applied while
            // still current (the UI thread serializes all updates).
            var applied = await _dispatcher.InvokeAsync(() =>
            {
                if (combinedCt.IsCancellationRequested) return Task.FromResult(false);
                ShowLoadedLayers(gridSetId, payload, layers);
                // If the generation is unchanged, the render used the current colors and can be
                // cached. If it changed, the render is stale and is not cached. It is still shown
                // now, and the recolor replaces it.
                if (renderGeneration == Volatile.Read(ref _colorScaleGeneration))
                {
                    _renderedLayerCache[gridSetId] = layers;
                }
                else
                {
                    // A color scale change raced this very render: recolor now
                    // so the freshly shown grid also uses the new colors.
                    StartRecolor();
                }
                return Task.FromResult(true);
            });
            // If the UI-thread step saw cancellation, this turns into the cancelled path, so the
            // progress window gets Cancelled instead of Finished.
            if (!applied)
            {
                throw new OperationCanceledException(combinedCt);
            }
            renderTiming.Log(_logger, layers.Count, gridSetId);

            RaiseMapBuildProgress(
                inversionRunId,
                ProcessState.Finished,
                currentStatus,
                100.0,
                false,
                totalLayers > 0 ? totalLayers : currentLayer,
                totalLayers,
                gridSetId);

            return layers.Count > 0;
        }
        catch (OperationCanceledException)
        {
            RaiseMapBuildProgress(
                inversionRunId,
                ProcessState.Cancelled,
                Resources.Lupus_StatusCanceled,
                0,
                true,
                0,
                0,
                gridSetId);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to render saved grid set {GridSetId} of inversion run {InversionRunId}",
                gridSetId,
                inversionRunId);
            RaiseMapBuildProgress(
                inversionRunId,
                ProcessState.Failed,
                ex.Message,
                currentProgress,
                isIndeterminate,
                currentLayer,
                totalLayers,
                gridSetId);
            return false;
        }
        finally
        {
            // Removes the entry only while it still maps to this load's own source. A newer load
            // of the same grid set may have replaced it meanwhile, and a plain key removal would
            // drop that newer load's entry and make it uncancellable.
            _activeLoadCtsByGridSetId.TryRemove(KeyValuePair.Create(gridSetId, loadCts));
        }
    }

    /// <summary>
    /// Called when the semantic color scale changed (pool threshold, class
    /// selection/color/order): the displayed grids are the same, only their
    /// colors are. Recolors every currently displayed grid of the project
    /// from its kept payload — in the BACKGROUND, with the old colors still
    /// on screen, and switches over per grid as soon as its meshes are ready.
    /// </summary>
    public void NotifyColorScaleChanged()
    {
        // New colors invalidate the cache: renders after this point are
        // recolored at the end, results rendered mid-flight are flagged stale.
        Interlocked.Increment(ref _colorScaleGeneration);
        // The cache is cleared right away so no grid set redisplays its old colors from it. The
        // generation increment above flags renders that are still in flight.
        _renderedLayerCache.Clear();
        StartRecolor();
    }

    public void SelectLayer(int layerIndex)
    {
        var selected = _layers.FirstOrDefault(l => l.LayerIndex == layerIndex);
        _selectedLayer = selected;
        UpdateMapLayer(selected);
        SelectedLayerChanged?.Invoke(selected);
    }

    public void Clear()
    {
        _selectedLayer = null;
        // The active load is cancelled before the raster is removed, so a late result cannot put
        // the map back.
        if (_currentGridSetId.HasValue)
        {
            CancelActiveLoad(_currentGridSetId.Value);
            _mapRasterLayer.RemoveRasterLayer(_currentGridSetId.Value);
            ForgetDisplayedGridSet(_currentGridSetId.Value);
        }

        _currentGridSetId = null;
        SelectedLayerChanged?.Invoke(null);
    }

    /// <summary>
    /// The saved grid set is being deleted: drops its kept render payload
    /// (nothing can be selected anymore, and the change notification would
    /// otherwise rebuild layers from the deleted payload) and removes its
    /// map layer.
    /// </summary>
    public void ClearGridSet(long gridSetId)
    {
        CancelActiveLoad(gridSetId);
        _mapRasterLayer.RemoveRasterLayer(gridSetId);
        ForgetDisplayedGridSet(gridSetId);
        // Selection is reset only when the deleted grid set is the one being viewed.
        if (_currentGridSetId == gridSetId)
        {
            _selectedLayer = null;
            _currentGridSetId = null;
            SelectedLayerChanged?.Invoke(null);
        }
    }

    private void CancelActiveBuilds()
    {
        foreach (var cts in _activeBuildCtsByInversionRunId.Values) cts.Cancel();
    }

    public void ClearAll()
    {
        // Stop the worker and the running operations first, so none of them
        // refills the just-cleared caches.
        _recolorCts?.Cancel();
        _recolorCts = null;
        foreach (var cts in _activeLoadCtsByGridSetId.Values) cts.Cancel();
        CancelActiveBuilds();

        _layers = Array.Empty<MeanResistivityMapLayer>();
        _selectedLayer = null;
        // This collects every grid set that may own a raster layer (cached, displayed or current),
        // so each one is removed from the map exactly once.
        var gridSetIds = new HashSet<long>(_renderedLayerCache.Keys);
        gridSetIds.UnionWith(_displayedPayloads.Keys);
        if (_currentGridSetId is { } current)
        {
            gridSetIds.Add(current);
        }

        foreach (var gridSetId in gridSetIds)
        {
            _mapRasterLayer.RemoveRasterLayer(gridSetId);
        }

        _renderedLayerCache.Clear();
        _displayedPayloads.Clear();
        _displayedLayerIndices.Clear();
        _currentGridSetId = null;
        LayersChanged?.Invoke(_layers);
        SelectedLayerChanged?.Invoke(null);
    }

    private void ApplyLayers(IReadOnlyList<MeanResistivityMapLayer> layers)
    {
        _layers = layers ?? Array.Empty<MeanResistivityMapLayer>();
        LayersChanged?.Invoke(_layers);

        // An empty layer list removes the current grid set's raster and its kept payload, so a
        // later recolor cannot bring back a grid that has no layers.
        if (_layers.Count == 0)
        {
            _selectedLayer = null;
            if (_currentGridSetId.HasValue)
            {
                _mapRasterLayer.RemoveRasterLayer(_currentGridSetId.Value);
                ForgetDisplayedGridSet(_currentGridSetId.Value);
            }

            SelectedLayerChanged?.Invoke(null);
            return;
        }

        SelectLayer(_layers[0].LayerIndex);
    }

    private void UpdateMapLayer(MeanResistivityMapLayer? layer)
    {
        // Nothing is registered without a current grid set, because raster layers are keyed by
        // grid set.
        if (layer is null || _currentGridSetId is not { } gridSetId)
        {
            return;
        }

        _mapRasterLayer.SetRasterLayer(gridSetId, layer);
        _displayedLayerIndices[gridSetId] = layer.LayerIndex;
    }

    /// <summary>
    /// Shows freshly rendered layers at the right level: the currently
    /// selected grid set through the full selection flow, any other one
    /// instantly its first layer (its map only — level selection stays
    /// global, a background load must not steal it).
    /// </summary>
    private void ShowLoadedLayers(
        long gridSetId,
        MeanResistivityGridPayload payload,
        IReadOnlyList<MeanResistivityMapLayer> layers)
    {
        // Only the current grid set goes through ApplyLayers and changes selection. Other grid
        // sets update their own raster silently.
        if (gridSetId == _currentGridSetId)
        {
            ApplyLayers(layers);
            // An empty render is not kept as a recolor source, because ApplyLayers already forgot
            // the grid set.
            if (layers.Count > 0)
            {
                _displayedPayloads[gridSetId] = payload;
            }
            return;
        }

        if (layers.Count == 0) return;
        _mapRasterLayer.SetRasterLayer(gridSetId, layers[0]);
        _displayedLayerIndices[gridSetId] = layers[0].LayerIndex;
        _displayedPayloads[gridSetId] = payload;
    }

    private void CancelActiveLoad(long gridSetId)
    {
        if (_activeLoadCtsByGridSetId.TryGetValue(gridSetId, out var loadCts))
        {
            loadCts.Cancel();
        }
    }

    private void ForgetDisplayedGridSet(long gridSetId)
    {
        _displayedPayloads.Remove(gridSetId);
        _displayedLayerIndices.Remove(gridSetId);
    }

    /// <summary>
    /// Re-renders every kept grid with the current colors. Starting a new
    /// worker cancels the previous one, so rapid threshold drags only render
    /// the final position per grid.
    /// </summary>
    private void StartRecolor()
    {
        _recolorCts?.Cancel();
        _recolorCts = null;
        // With nothing displayed there is nothing to recolor. The previous worker is still
        // cancelled first.
        if (_displayedPayloads.Count == 0) return;

        var cts = new CancellationTokenSource();
        _recolorCts = cts;
        // The SELECTED grid's map is on display: recolor it first.
        var targets = _displayedPayloads
            .OrderByDescending(e => e.Key == _currentGridSetId)
            .Select(e => (GridSetId: e.Key, Payload: e.Value))
            .ToList();
        // The generation is captured now, so results from this worker are rejected after any later
        // color change.
        _ = RecolorAsync(targets, Volatile.Read(ref _colorScaleGeneration), cts.Token);
    }

    private async Task RecolorAsync(
        IReadOnlyList<(long GridSetId, MeanResistivityGridPayload Payload)> targets,
        int generation,
        CancellationToken ct)
    {
        foreach (var (gridSetId, payload) in targets)
        {
            // Cancellation is checked between grid sets, so a superseded worker stops before
            // starting its next render.
            if (ct.IsCancellationRequested) return;
            try
            {
                var layers = await _builder.RenderFromPayloadAsync(payload, null, ct).ConfigureAwait(false);
                await _dispatcher.PostAsync(() =>
                {
                    ApplyRecoloredLayers(gridSetId, payload, layers, generation, ct);
                    return Task.CompletedTask;
                });
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Failed to recolor grid set {GridSetId} after a color scale change",
                    gridSetId);
            }
        }
    }

    /// <summary>
    /// Applies a completed recolor on the UI thread. Stale results (a newer
    /// color scale change arrived, or the grid was replaced/deleted) are
    /// dropped: a newer worker re-renders everything anyway.
    /// </summary>
    private void ApplyRecoloredLayers(
        long gridSetId,
        MeanResistivityGridPayload payload,
        IReadOnlyList<MeanResistivityMapLayer> layers,
        int generation,
        CancellationToken ct)
    {
        // Each check drops a stale result: a cancelled worker, a newer color generation, a grid
        // set that was forgotten, or one whose payload was replaced by a reload (reference check).
        // An empty render is also dropped so the map never loses its layer.
        if (ct.IsCancellationRequested
            || generation != Volatile.Read(ref _colorScaleGeneration)
            || !_displayedPayloads.TryGetValue(gridSetId, out var current)
            || !ReferenceEquals(current, payload)
            || layers.Count == 0)
        {
            return;
        }

        // The recolored layers go into the cache here, because the generation check above proves
        // they match the current color scale.
        _renderedLayerCache[gridSetId] = layers;

        if (gridSetId == _currentGridSetId)
        {
            // The index is captured before ApplyLayers, because ApplyLayers resets the selection
            // to the first layer. Re-selecting it afterwards keeps the user's level. If that index
            // no longer exists, SelectLayer selects null.
            var selectedIndex = _selectedLayer?.LayerIndex;
            ApplyLayers(layers);
            if (selectedIndex is { } index)
            {
                SelectLayer(index);
            }
            ReportProgress(string.Empty);
            return;
        }

        // Background grid: refresh ITS map only, keeping its current layer.
        var layer = _displayedLayerIndices.TryGetValue(gridSetId, out var shownIndex)
            ? layers.FirstOrDefault(l => l.LayerIndex == shownIndex) ?? layers[0]
            : layers[0];
        _mapRasterLayer.SetRasterLayer(gridSetId, layer);
        _displayedLayerIndices[gridSetId] = layer.LayerIndex;
    }

    private void ReportProgress(string message)
    {
        ProgressChanged?.Invoke(message);
    }

    /// <summary>
    /// Pushes the current progress state to subscribers as a typed event.
    /// </summary>
    private void RaiseMapBuildProgress(
        long inversionRunId,
        ProcessState state,
        string statusText,
        double progressPercentage,
        bool isIndeterminate,
        int currentLayer,
        int totalLayers,
        long? gridSetId = null)
    {
        _events.Raise(new MeanResistivityMapsProgressEvent(
            inversionRunId,
            state,
            statusText,
            progressPercentage,
            isIndeterminate,
            currentLayer,
            totalLayers,
            gridSetId));
    }

    private static Window? GetActiveWindow()
    {
        return (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.Windows
            .FirstOrDefault(w => w.IsActive)
            ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                ?.MainWindow;
    }
}
