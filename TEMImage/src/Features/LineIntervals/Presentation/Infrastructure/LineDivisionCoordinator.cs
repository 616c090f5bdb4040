using System.Globalization;
using Microsoft.Extensions.Logging;
using TEMImage.Features.LineIntervals.Domain;
using TEMImage.Features.LineIntervals.Domain.Calculations;
using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Features.LineIntervals.Domain.UseCases.Interfaces;
using TEMImage.Features.LineIntervals.Presentation.ViewModels;
using TEMImage.Features.LineIntervals.Presentation.Views;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Contracts.Reprocessing;
using TEMImage.Shared.Contracts.Workspace;
using TEMImage.Shared.Events.Events.LineIntervals;
using TEMImage.Shared.Events.Events.Map;
using TEMImage.Shared.Events.Events.Projects;
using TEMImage.Shared.Events.Events.Selection;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Processing;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Features.LineIntervals.Presentation.Infrastructure;

/// <summary>
/// Owns project-context line-division commands and the separate line
/// configuration workflows, coordinating their progress, failures, cancellation,
/// and refresh.
/// </summary>
public sealed class LineDivisionCoordinator : IFeatureStartup
{
    private readonly IEventSystem _events;
    private readonly IWorkspacePathProviderContract _workspacePath;
    private readonly ICreateAndActivateLineConfigUseCase _applyConfig;
    private readonly IDeleteLineConfigUseCase _deleteConfig;
    private readonly IImportLineFileAsConfigUseCase _importLineFile;
    private readonly ILineConfigRepository _configs;
    private readonly ILineConfigActivationRepository _activation;
    private readonly IDrawnLineRepository _drawnLines;
    private readonly IPreviewLineDivisionUseCase _preview;
    private readonly ILineDivisionGate _gate;
    private readonly ILineDivisionProgressDialog _progressDialog;
    private readonly ILinePartitionChangeWorkflow _partitionChanges;
    private readonly ILineToolCapabilityRepository _capabilities;
    private readonly ILineDivisionTransaction _transaction;
    private readonly ISetting<LineToolsSettings> _lineToolsSetting;
    private readonly IReprocessProjectContract _reprocess;
    private readonly IProcessingSettingsProvider _processingSettingsProvider;
    private readonly IFilePickerService _filePicker;
    private readonly IDispatcher _dispatcher;
    private readonly IMessageDialog _dialogs;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<LineDivisionCoordinator> _logger;

    private static readonly TimingMetric AutoDivisionMetric = new(
        "LineIntervals", "auto_line_division",
        "Auto-divided project {ProjectId} into {LineCount} lines", LogLevel.Information);

    /// <summary>
    /// Creates the coordinator and subscribes it to project-context requests.
    /// </summary>
    public LineDivisionCoordinator(
        IEventSystem events,
        IWorkspacePathProviderContract workspacePath,
        ICreateAndActivateLineConfigUseCase applyConfig,
        IDeleteLineConfigUseCase deleteConfig,
        IImportLineFileAsConfigUseCase importLineFile,
        ILineConfigRepository configs,
        ILineConfigActivationRepository activation,
        IDrawnLineRepository drawnLines,
        IPreviewLineDivisionUseCase preview,
        ILineDivisionGate gate,
        ILineDivisionProgressDialog progressDialog,
        ILinePartitionChangeWorkflow partitionChanges,
        ILineToolCapabilityRepository capabilities,
        ILineDivisionTransaction transaction,
        ISetting<LineToolsSettings> lineToolsSetting,
        IReprocessProjectContract reprocess,
        IProcessingSettingsProvider processingSettingsProvider,
        IFilePickerService filePicker,
        IDispatcher dispatcher,
        IMessageDialog dialogs,
        ILoggerFactory loggerFactory,
        ILogger<LineDivisionCoordinator> logger)
    {
        _events = events;
        _workspacePath = workspacePath;
        _applyConfig = applyConfig;
        _deleteConfig = deleteConfig;
        _importLineFile = importLineFile;
        _configs = configs;
        _activation = activation;
        _drawnLines = drawnLines;
        _preview = preview;
        _gate = gate;
        _progressDialog = progressDialog;
        _partitionChanges = partitionChanges;
        _capabilities = capabilities;
        _transaction = transaction;
        _lineToolsSetting = lineToolsSetting;
        _reprocess = reprocess;
        _processingSettingsProvider = processingSettingsProvider;
        _filePicker = filePicker;
        _dispatcher = dispatcher;
        _dialogs = dialogs;
        _loggerFactory = loggerFactory;
        _logger = logger;

        // Subscribing in the constructor means the coordinator reacts to requests as soon as it is
        // created; each handler starts its work without blocking the event raise.
        _events.Subscribe<AutoDivideProjectLinesRequestedEvent>(
            this, OnAutoDivideRequested);
        _events.Subscribe<ManageLineConfigsRequestedEvent>(
            this, OnManageConfigsRequested);
        _events.Subscribe<DrawnLineCompletedEvent>(
            this, OnDrawnLineCompleted);
        _events.Subscribe<LineDrawingUnavailableEvent>(
            this, OnDrawingUnavailable);
    }

    /// <summary>Assigns a finished drawn line to its project.</summary>
    private void OnDrawnLineCompleted(object? sender, DrawnLineCompletedEvent e)
        => _ = AddDrawnLineAsync(e.ProjectUid, e.UtmPolyline, e.SearchRadiusMeters);

    /// <summary>Tells the user drawing cannot start, because the active data
    /// set has no metric projection or no geography.</summary>
    private void OnDrawingUnavailable(object? sender, LineDrawingUnavailableEvent e)
    {
        // Posting lets the current input handling finish before the dialog
        // opens.
        _dispatcher.Post(
            () => _ = _dialogs.ShowAsync(
                Lang.Resources.LineDraw_RadiusTitle,
                Lang.Resources.LineDraw_NoProjection));
    }

    /// <summary>Adds the drawn line as a new line configuration built from the
    /// project's stations within the search radius of the polyline, and shows
    /// the new data.</summary>
    private async Task AddDrawnLineAsync(
        int projectId, IReadOnlyList<(double X, double Y)> polyline,
        double searchRadiusMeters)
    {
        // The workspace path is captured before any await, so navigation targets the workspace
        // that was open when the line was drawn, even if the path changes meanwhile.
        var workspaceScope = _workspacePath.CurrentPath ?? string.Empty;
        PlotSection? newSection = null;
        string? successMessage = null;
        // The problem to report once the busy gate is released: showing a
        // dialog while the gate is still held would keep the document busy and
        // disable the very controls the dialog sits over.
        (string Title, string Message)? failure = null;
        var vertices = polyline
            .Select(p => new DrawnLineSelector.Vertex(p.X, p.Y))
            .ToList();

        // Holds the busy gate and the running status for the duration of the
        // assignment; returns null when another division already holds the gate.
        async Task<DrawnLineCreationResult?> RunAssignmentForegroundAsync()
        {
            // Disposing the token releases the gate when this local function returns, before the
            // caller shows any dialog; a null token means another division holds the gate.
            using var token = _gate.TryBegin();
            if (token is null)
            {
                return null;
            }

            // The status is raised only after the gate is won, so a refused attempt never flashes
            // a running status.
            RaiseStatus(projectId, true, Lang.Resources.LineDivision_Assigning);
            try
            {
                return await _dispatcher.RunInBackground(
                    () => _drawnLines.AddDrawnLineFromPolylineAsync(
                        projectId,
                        Lang.Resources.LineConfig_DrawnName,
                        vertices,
                        searchRadiusMeters,
                        originalConfigName: Lang.Resources.LineConfig_OriginalName,
                        CancellationToken.None));
            }
            finally
            {
                // Clearing the status in finally keeps the running indicator from sticking when
                // the assignment throws.
                RaiseStatus(projectId, false, string.Empty);
            }
        }

        try
        {
            DrawnLineCreationResult? result = null;
            // The progress dialog stays open while the assignment runs; the result is read back
            // through the captured variable after RunAsync returns.
            await _progressDialog.RunAsync(
                Lang.Resources.LineDraw_RadiusTitle,
                Lang.Resources.LineDivision_Assigning,
                async _ => result = await RunAssignmentForegroundAsync());
            if (result is null)
            {
                // Another division held the busy gate, so nothing was assigned.
                await _dispatcher.PostAsync(
                    () => _dialogs.ShowAsync(
                        Lang.Resources.LineConfig_DialogTitle,
                        Lang.Resources.LineDivision_Busy));
                return;
            }
            // The new section carries only the line number and configuration line id; the zero
            // values and nulls fill fields the navigation request does not need from a freshly
            // drawn line.
            newSection = new PlotSection(
                result.Value.LineNumber,
                null,
                null,
                isManual: true,
                0.0,
                0.0,
                result.Value.ConfigLineId);
            // Example: with a line number of 7, the created message names that section's
            // Identifier.
            successMessage = string.Format(
                CultureInfo.CurrentCulture,
                Lang.Resources.LineDraw_Created,
                newSection.Identifier);
            // The raw-data plot is shown before navigation is posted, so the new line exists in
            // the plots when the section request arrives.
            _dispatcher.Post(
                () => _events.Raise(new ShowProjectRawDataPlotEvent(projectId)));
        }
        catch (InvalidOperationException)
        {
            _logger.LogInformation(
                "A drawn line selected no stations for project {ProjectId}", projectId);
            failure = (Lang.Resources.LineDraw_RadiusTitle,
                       Lang.Resources.LineDraw_NoStationsFound);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Adding a drawn line failed for project {ProjectId}", projectId);
            failure = (Lang.Resources.LineConfig_DialogTitle,
                       Lang.Resources.LineDivision_Failed);
        }

        // A failure is shown only here, after the gate has been released, and the success path is
        // skipped.
        if (failure is { } problem)
        {
            await _dispatcher.PostAsync(
                () => _dialogs.ShowAsync(problem.Title, problem.Message));
            return;
        }

        // Navigate to the new line once the current input handling has
        // finished, so the user arrives on the line they just drew.
        _dispatcher.Post(
            () => _events.Raise(new NavigateToSectionRequestEvent(
                newSection, projectId, workspaceScope)));

        await _dispatcher.PostAsync(
            () => _dialogs.ShowAsync(
                Lang.Resources.LineDraw_RadiusTitle, successMessage!));
    }

    /// <summary>Handles automatic project line division.</summary>
    private void OnAutoDivideRequested(object? sender, AutoDivideProjectLinesRequestedEvent e)
        => _ = RunAutoDivideAsync(e.ProjectUid);

    /// <summary>Handles the line configuration manager request.</summary>
    private void OnManageConfigsRequested(object? sender, ManageLineConfigsRequestedEvent e)
    {
        // The menu click reaches here from the input pipeline; opening the
        // window waits for a later dispatcher turn.
        _dispatcher.Post(() => OpenManager(e.ProjectUid));
    }

    /// <summary>Creates and shows the "Manage Lines" window for the project.</summary>
    private void OpenManager(int projectId)
    {
        // The check runs before the window is built, so a busy project gets the busy dialog
        // instead of a manager whose commands would be refused.
        if (_gate.IsBusy)
        {
            _ = _dialogs.ShowAsync(
                Lang.Resources.LineConfig_DialogTitle,
                Lang.Resources.LineDivision_Busy);
            return;
        }

        try
        {
            var viewModel = new LineConfigManagerViewModel(
                projectId, _configs, _activation, _deleteConfig, _importLineFile,
                _gate, _progressDialog, _partitionChanges, _capabilities,
                _lineToolsSetting, _filePicker, _events,
                _dispatcher, _dialogs,
                _loggerFactory.CreateLogger<LineConfigManagerViewModel>(),
                _workspacePath.CurrentPath ?? string.Empty);

            var window = new LineConfigManagerWindow { DataContext = viewModel };
            // Loading is discarded rather than awaited so the window opens at once; the view model
            // fills in its lists when loading completes.
            _ = viewModel.LoadAsync();

            // Where a desktop main window exists, it owns the manager so the manager stays above
            // it; otherwise the window opens without an owner.
            if (Avalonia.Application.Current?.ApplicationLifetime
                    is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
                && desktop.MainWindow is { } owner)
            {
                window.Show(owner);
            }
            else
            {
                window.Show();
            }
        }
        catch (Exception ex)
        {
            // A failure to open is only logged; the user sees no dialog for it.
            _logger.LogError(ex,
                "Opening the line configuration manager failed for project {ProjectId}", projectId);
        }
    }

    /// <summary>
    /// Auto-divides the project into lines by driving direction, creates and
    /// activates a line configuration from the detected lines, and restacks
    /// the project's data under the new partition.
    /// </summary>
    internal async Task RunAutoDivideAsync(int projectId)
    {
        string? resultMessage = null;
        var partitionChanged = false;
        // Captured before the gate and the work, so the later refresh selects the first section in
        // the workspace that started the division.
        var workspaceScope = _workspacePath.CurrentPath ?? string.Empty;
        // The using block ends before the outcome dialog, so the gate is never held while the user
        // reads the result.
        using (var token = _gate.TryBegin())
        {
            if (token is null)
            {
                // Another division holds the busy gate: tell the user.
                await _dispatcher.PostAsync(
                    () => _dialogs.ShowAsync(
                        Lang.Resources.ContextMenu_AutoDivideLines,
                        Lang.Resources.LineDivision_Busy));
                return;
            }

            // The status is raised only after the gate is won; the finally below clears it on
            // every path out of the try.
            RaiseStatus(projectId, true, Lang.Resources.LineDivision_Detecting);
            try
            {
                await _progressDialog.RunAsync(
                    Lang.Resources.ContextMenu_AutoDivideLines,
                    Lang.Resources.LineDivision_Detecting,
                    async progress =>
                    {
                        // Timing starts inside the dialog callback, so it covers detection,
                        // assignment and restacking but not waiting for the gate.
                        var timing = AutoDivisionMetric.Start();
                        var nominal = await _capabilities.GetNominalLagDistanceAsync(
                            projectId, CancellationToken.None);
                        var epsg = await _capabilities.GetProjectEpsgAsync(
                            projectId, CancellationToken.None);
                        var settings = LineDivisionSettings.Default with
                        {
                            // The minimum length and lag displacement come from
                            // the line tools settings; the nominal lag distance
                            // and projection belong to the project.
                            MinLineLengthMeters = _lineToolsSetting.Value.MinLineLengthMeters,
                            NominalLagDistanceMeters = nominal,
                            LagDisplacementBufferMeters = _lineToolsSetting.Value.LagDisplacementBufferMeters,
                            Epsg = epsg
                        };

                        // Detection runs on the thread pool so the progress dialog keeps
                        // responding while stations are scanned.
                        var intervals = await Task.Run(
                            () => _preview.ExecuteAsync(
                                projectId,
                                LineDivisionMethod.DrivingDirection,
                                settings,
                                CancellationToken.None));
                        // This return leaves only the callback; the busy status is still cleared
                        // and the no-track message is still shown.
                        if (intervals.Count == 0)
                        {
                            // Nothing detected must leave the operator's
                            // existing configuration untouched rather than
                            // destroying it for an empty result.
                            _logger.LogInformation(
                                "Auto-dividing project {ProjectId} found no lines; the line configuration is unchanged",
                                projectId);
                            resultMessage = Lang.Resources.LineDivision_NoTrack;
                            return;
                        }

                        progress.Report(Lang.Resources.LineDivision_Assigning);
                        RaiseStatus(projectId, true, Lang.Resources.LineDivision_Assigning);
                        var created = 0;
                        // Processing settings are read before the suppressed section, so the
                        // restack uses the settings in force at the start of the division.
                        var processingSettings = _processingSettingsProvider.BuildFromApplicationSettings();
                        // The new configuration and its restack run with
                        // change notifications suppressed.
                        await _transaction.RunSuppressingNotificationsAsync(
                            async cancellationToken =>
                            {
                                // Any exception here leaves partitionChanged false, so the catch
                                // below does not refresh plots for a configuration that was never
                                // stored.
                                created = await Task.Run(() => _applyConfig.ExecuteAsync(
                                    projectId,
                                    Lang.Resources.ContextMenu_AutoDivideLines,
                                    LineConfigKind.AutoDividedPartition,
                                    intervals,
                                    LineOrigin.AutoDivided,
                                    CancellationToken.None));
                                // From here on the stored partition has changed.
                                partitionChanged = true;
                                progress.Report(Lang.Resources.LineDivision_Restacking);
                                RaiseStatus(projectId, true,
                                    Lang.Resources.LineDivision_Restacking);
                                // Restacking must follow the assignment: it rebuilds the data
                                // under the partition just stored.
                                await Task.Run(() => _reprocess.RestackAfterLineAssignmentAsync(
                                    projectId, processingSettings, CancellationToken.None));
                            },
                            CancellationToken.None);
                        // Example: three detected intervals stored as three lines log a line count
                        // of 3 for this project.
                        timing.Log(_logger, projectId, created);
                        // The refresh is posted only after the suppressed section has finished, so
                        // the plots rebuild once against the final state.
                        _dispatcher.Post(
                            () => RefreshPlotsAfterPartitionChange(projectId, workspaceScope));
                        // Example: with created equal to 5, the created-lines message reports five
                        // lines.
                        resultMessage = string.Format(
                            Lang.Resources.LineDivision_CreatedLines, created);
                    });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Auto-dividing project {ProjectId} into lines failed", projectId);
                // Once the new configuration was stored, the plots are
                // refreshed against the configuration that now holds.
                if (partitionChanged)
                {
                    _dispatcher.Post(
                        () => RefreshPlotsAfterPartitionChange(
                            projectId, workspaceScope));
                }
                // Every exception, whether during detection, assignment or restacking, ends in the
                // same failure message.
                resultMessage = Lang.Resources.LineDivision_Failed;
            }
            finally
            {
                RaiseStatus(projectId, false, string.Empty);
            }
        }

        // Announce the outcome outside the busy gate.
        if (resultMessage is { } message)
        {
            await _dispatcher.PostAsync(
                () => _dialogs.ShowAsync(
                    Lang.Resources.ContextMenu_AutoDivideLines,
                    message));
        }
    }

    /// <summary>Raises the project's division progress status.</summary>
    private void RaiseStatus(int projectId, bool running, string message)
    {
        // Dispatched so the status event is raised on the user interface
        // thread, whichever thread reports it.
        _dispatcher.Post(
            () => _events.Raise(new ProjectLineDivisionStatusEvent(
                projectId, running, message)));
    }

    /// <summary>
    /// Announces the new divided partition: the plots rebuild every layer
    /// under the new lines, and the first line is selected so the user lands
    /// on readable data.
    /// </summary>
    private void RefreshPlotsAfterPartitionChange(int projectId, string workspaceScope)
    {
        // The plot is shown before the first section is selected, so the selection lands on plots
        // already rebuilt under the new lines.
        _events.Raise(new ShowProjectRawDataPlotEvent(projectId));
        _events.Raise(new SelectFirstSectionRequestEvent(projectId, workspaceScope));
    }
}
