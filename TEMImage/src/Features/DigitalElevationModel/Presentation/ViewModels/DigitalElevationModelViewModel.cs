/*
 * Drives a dialog that writes elevations onto a selected project's positions from one of three
 * sources: loaded DEM files (handled by the owned DemFilesViewModel), an online elevation source,
 * or a reset. The constructor starts loading the project list. Each change of selection cancels
 * any earlier positions load, loads the new project's positions into DemFiles and rechecks whether
 * the project lies inside the online source's area. Each apply path runs between BeginOperation
 * and EndOperation, which share the _operation cancellation source and IsProcessing. Each path
 * raises ProjectElevationChangedEvent only after it succeeds. OnDialogClosed must run when the
 * dialog goes away so pending work is cancelled and DemFiles is released.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.DigitalElevationModel.Domain.Entities;
using TEMImage.Features.DigitalElevationModel.Domain.Exceptions;
using TEMImage.Features.DigitalElevationModel.Domain.Interfaces;
using TEMImage.Features.DigitalElevationModel.Domain.UseCases.Interfaces;
using TEMImage.Features.DigitalElevationModel.Presentation.Components.DemFiles;
using TEMImage.Lang;
using TEMImage.Shared.Events.Events.DigitalElevationModel;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Services.Interfaces;

namespace TEMImage.Features.DigitalElevationModel.Presentation.ViewModels
{
    public partial class DigitalElevationModelViewModel : ObservableObject, IUpdateWithInfo
    {
        /// <summary>
        /// Each template's placeholders line up with the arguments its timing.Log call passes
        /// below: four values for file apply, two for online apply, one for reset.
        /// </summary>
        private static readonly TimingMetric FileApplyMetric = new("DigitalElevationModel", "file_apply",
            "Applied {DemCount} DEM files to project {ProjectId}: {StationCount} station and {ModelCount} model positions");
        private static readonly TimingMetric OnlineApplyMetric = new("DigitalElevationModel", "online_apply",
            "Applied online DEM from {Host} to project {ProjectId}");
        private static readonly TimingMetric ResetMetric = new("DigitalElevationModel", "elevation_reset",
            "Reset DEM elevation for project {ProjectId}");

        private readonly IGetProjectsCoordinateDetailsUseCase _projectsCoordinateDetails;
        private readonly IGetProjectElevationTargetsUseCase _elevationTargets;
        private readonly IMessageDialog _messageDialog;
        private readonly ITransformCoordinateExtentUseCase _coordinateTransformerUseCase;
        private readonly IResetDigitalElevationUseCase _resetDigitalElevationUseCase;
        private readonly IEventSystem _events;
        private readonly ILogger<DigitalElevationModelViewModel> _logger;
        /// <summary>
        /// Holds the load started in the constructor, so SelectProjectWhenLoadedAsync can wait
        /// until Projects is filled before it picks a project.
        /// </summary>
        private readonly Task _projectLoadTask;

        /// <summary>
        /// Belongs to the positions load now in flight. A newer selection cancels it, so a slower
        /// earlier load cannot overwrite the newer project's details. It is set back to null only
        /// by the load that still owns it.
        /// </summary>
        private CancellationTokenSource? _targetsLoading;
        /// <summary>
        /// Non-null only between BeginOperation and EndOperation; CancelOrCloseAsync uses this to
        /// choose between cancelling and closing.
        /// </summary>
        private CancellationTokenSource? _operation;

        [ObservableProperty]
        private ObservableCollection<ProjectCoordinateDetails> _projects = new();
        [ObservableProperty]
        private ProjectCoordinateDetails? _selectedProject;
        [ObservableProperty]
        private bool _isProcessing;
        /// <summary>
        /// FileSource and ResetSource are kept mutually exclusive by their change handlers. When
        /// both are false, the online source is the active one.
        /// </summary>
        [ObservableProperty]
        private bool _fileSource = true;
        [ObservableProperty]
        private bool _resetSource;
        [ObservableProperty]
        private string _statusMessage = string.Empty;
        [ObservableProperty]
        private string _projectDetails = string.Empty;
        [ObservableProperty]
        private string _onlineWarning = string.Empty;
        [ObservableProperty]
        private ObservableCollection<IOnlineElevationSource> _onlineElevationSources = new();
        [ObservableProperty]
        private IOnlineElevationSource? _selectedOnlineSource;

        public event Action? RequestClose;

        public DemFilesViewModel DemFiles { get; }
        public bool HasMultipleOnlineSources => OnlineElevationSources.Count > 1;
        /// <summary>
        /// Derived from the two flags rather than stored. Setting it to true clears both flags,
        /// while setting it to false is ignored because another source is chosen through its own
        /// flag.
        /// </summary>
        public bool IsOnlineSource
        {
            get => !FileSource && !ResetSource;
            set
            {
                if (value)
                {
                    FileSource = false;
                    ResetSource = false;
                }
            }
        }
        /// <summary>
        /// Every apply path needs a selected project and no running operation, and only the file
        /// path also needs DemFiles.CanApply. CanApplyToProject checks the sources in the same
        /// order ApplyToProjectAsync dispatches them: reset, then file, then online.
        /// </summary>
        public bool CanApplyFile => SelectedProject is not null && !IsProcessing && DemFiles.CanApply;
        public bool CanApplyOnline => SelectedProject is not null && !IsProcessing;
        public bool CanApplyReset => SelectedProject is not null && !IsProcessing;
        public bool CanApplyToProject => ResetSource
            ? CanApplyReset
            : FileSource
                ? CanApplyFile
                : CanApplyOnline;
        public string ApplyButtonText => ResetSource ? Resources.Settings_Reset : Resources.DEM_ApplyToProject;

        /// <summary>
        /// DemFiles' own busy state and status take precedence, so work DemFiles does by itself
        /// still shows progress while IsProcessing is false.
        /// </summary>
        public bool ShowProgress => IsProcessing || DemFiles.IsBusy;
        public string ProgressMessage => DemFiles.IsBusy ? DemFiles.StatusMessage : StatusMessage;
        /// <summary>
        /// While an operation runs the button reads Cancel, which matches what CancelOrCloseAsync
        /// does in that state.
        /// </summary>
        public string CloseButtonText => IsProcessing ? Resources.Button_Cancel : Resources.Button_Close;

        public IAsyncRelayCommand ApplyFileSourceCommand { get; }
        public IAsyncRelayCommand ApplyOnlineSourceCommand { get; }
        public IAsyncRelayCommand ApplyToProjectCommand { get; }
        public IAsyncRelayCommand CancelCommand { get; }
        public IAsyncRelayCommand ResetElevationCommand { get; }

        public DigitalElevationModelViewModel(
            IFilePickerService filePickerService,
            IEnumerable<IOnlineElevationSource> onlineElevationSource,
            IMessageDialog messageDialog,
            ILoggerFactory loggerFactory,
            IGetProjectsCoordinateDetailsUseCase projectsCoordinateDetails,
            IGetProjectElevationTargetsUseCase elevationTargets,
            IOpenDemFileUseCase openDemFile,
            ISampleDemCoverageUseCase sampleDemCoverage,
            IApplyDemElevationsUseCase applyDemElevations,
            ITransformCoordinateExtentUseCase coordinateTransformerUseCase,
            IResetDigitalElevationUseCase resetDigitalElevationUseCase,
            IEventSystem events)
        {
            _messageDialog = messageDialog;
            _logger = loggerFactory.CreateLogger<DigitalElevationModelViewModel>();
            _projectsCoordinateDetails = projectsCoordinateDetails;
            _elevationTargets = elevationTargets;
            _coordinateTransformerUseCase = coordinateTransformerUseCase;
            _resetDigitalElevationUseCase = resetDigitalElevationUseCase;
            _events = events;

            // The nested view model is created and owned here. Its property changes are relayed so
            // derived properties and command states refresh, and OnDialogClosed undoes both the
            // subscription and the ownership.
            DemFiles = new DemFilesViewModel(openDemFile, sampleDemCoverage, applyDemElevations,
                filePickerService, messageDialog, loggerFactory.CreateLogger<DemFilesViewModel>());
            DemFiles.PropertyChanged += OnDemFilesPropertyChanged;

            OnlineElevationSources = new ObservableCollection<IOnlineElevationSource>(onlineElevationSource);
            // The first source is preselected. With no sources injected this stays null, and
            // ApplyOnlineSourceAsync then returns without doing anything.
            SelectedOnlineSource = OnlineElevationSources.FirstOrDefault();

            // The CanExecute predicates read the Can* properties, but commands only re-query them
            // when NotifyApplyStateChanged runs.
            ApplyFileSourceCommand = new AsyncRelayCommand(
                ApplyFileSourceAsync,
                () => CanApplyFile);

            ApplyOnlineSourceCommand = new AsyncRelayCommand(
                ApplyOnlineSourceAsync,
                () => CanApplyOnline);

            ApplyToProjectCommand = new AsyncRelayCommand(
                ApplyToProjectAsync,
                () => CanApplyToProject);

            CancelCommand = new AsyncRelayCommand(CancelOrCloseAsync);

            ResetElevationCommand = new AsyncRelayCommand(
                ResetElevationAsync,
                () => CanApplyReset);

            // Started without awaiting. LoadProjectsAsync reports its own errors, and
            // SelectProjectWhenLoadedAsync awaits this task later.
            _projectLoadTask = LoadProjectsAsync();
        }

        /// <summary>
        /// Objects other than DemDialogInfo are ignored. The requested project is selected only
        /// after the project list has loaded, so the load cannot replace it with the default
        /// choice.
        /// </summary>
        public void UpdateInfo(object info)
        {
            if (info is DemDialogInfo dialogInfo)
                _ = SelectProjectWhenLoadedAsync(dialogInfo.ProjectId);
        }

        /// <summary>
        /// Cancels both the positions load and any running operation; their own methods dispose the
        /// sources in finally blocks. Detaching before disposing keeps DemFiles from calling back
        /// into this view model afterwards.
        /// </summary>
        public void OnDialogClosed()
        {
            _targetsLoading?.Cancel();
            _operation?.Cancel();
            DemFiles.PropertyChanged -= OnDemFilesPropertyChanged;
            DemFiles.Dispose();
        }

        private async Task LoadProjectsAsync()
        {
            try
            {
                IList<ProjectCoordinateDetails> projects = await _projectsCoordinateDetails
                    .GetProjectCoordinateDetailsAsync();

                Projects = new ObservableCollection<ProjectCoordinateDetails>(projects);
                // ??= keeps a selection already made; otherwise the first project is chosen, or
                // null for an empty list. The assignment triggers OnSelectedProjectChanged, which
                // starts loading positions.
                SelectedProject ??= Projects.FirstOrDefault();
            }
            catch (Exception ex)
            {
                // On failure Projects stays as it was (empty after construction), nothing is
                // selected, and the user sees an error dialog.
                _logger.LogError(ex, "Failed to load projects");
                await _messageDialog.ShowAsync(Resources.Dialog_ErrorTitle, Resources.DEM_FailedToLoadProjects);
            }
        }

        private async Task SelectProjectWhenLoadedAsync(long projectId)
        {
            try
            {
                // Resumes on the captured context so the SelectedProject change below is raised
                // there, as it would be from a binding.
                await _projectLoadTask.ConfigureAwait(true);
            }
            catch
            {
                // If the load task faulted there is no list to search, so the current selection is
                // kept.
                return;
            }

            // An id not in the list sets the selection to null, which clears the shown details and
            // the DemFiles positions.
            SelectedProject = Projects.FirstOrDefault(project => project.ProjectId == projectId);
        }

        /// <summary>
        /// Cancel-and-replace loading. For example, selecting project A and then quickly project B
        /// cancels A's source. A's GetAsync then throws, is caught as its own cancellation and
        /// returns, and A's finally sees that _targetsLoading is B's source and leaves it alone.
        /// </summary>
        private async Task LoadTargetsAsync(ProjectCoordinateDetails? project)
        {
            _targetsLoading?.Cancel();
            var loading = new CancellationTokenSource();
            _targetsLoading = loading;

            try
            {
                // Clears the old project's details and positions first, so they are not shown or
                // applied while the new ones load or if loading fails.
                ProjectDetails = string.Empty;
                await DemFiles.SetTargetsAsync(null);

                if (project is null || loading.IsCancellationRequested)
                    return;

                ProjectElevationTargets targets;
                try
                {
                    targets = await _elevationTargets.GetAsync(project.ProjectId, loading.Token);
                }
                catch (OperationCanceledException) when (loading.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to read the positions of project {ProjectId}", project.ProjectId);
                    // A load that has been superseded fails silently, so no error dialog is shown
                    // for a project that is no longer selected.
                    if (!loading.IsCancellationRequested)
                        await _messageDialog.ShowAsync(Resources.Dialog_ErrorTitle, Resources.DEM_FailedToReadPositions);
                    return;
                }

                // Checked again because GetAsync can finish normally after cancellation was
                // requested, and stale positions must not be pushed into DemFiles.
                if (loading.IsCancellationRequested)
                    return;

                ProjectDetails = DemDescriptions.Format(
                    Resources.DEM_ProjectPositionsFormat,
                    targets.StationPositions.Count,
                    targets.ModelPositions.Count);
                await DemFiles.SetTargetsAsync(targets);
            }
            finally
            {
                // The field is cleared only if no newer load has replaced it; the local source is
                // always disposed.
                if (ReferenceEquals(_targetsLoading, loading))
                    _targetsLoading = null;

                loading.Dispose();
            }
        }

        /// <summary>
        /// Dispatches in the same order CanApplyToProject checks: reset, then file, then online.
        /// </summary>
        private Task ApplyToProjectAsync() => ResetSource
            ? ResetElevationAsync()
            : FileSource
                ? ApplyFileSourceAsync()
                : ApplyOnlineSourceAsync();

        private async Task ApplyFileSourceAsync()
        {
            ProjectCoordinateDetails? project = SelectedProject;
            if (project is null || !DemFiles.CanApply)
                return;

            // Begun before any await, so the apply commands are disabled and Close turns into
            // Cancel right away.
            CancellationToken ct = BeginOperation(Resources.DEM_ApplyingElevation);
            // Started here only so a cancellation during the refresh can report an elapsed time.
            // It is restarted below so the logged duration covers just the apply.
            OperationTiming timing = FileApplyMetric.Start();
            DemApplySummary? summary = null;
            string? failure = null;

            try
            {
                // Positions are read again instead of reusing those from selection time.
                // WaitAsync(ct) lets a cancel stop the wait, since RefreshTargetsAsync itself
                // takes no token.
                ProjectElevationTargets targets = await _elevationTargets.GetAsync(project.ProjectId, ct);
                await DemFiles.RefreshTargetsAsync(targets).WaitAsync(ct);
                ct.ThrowIfCancellationRequested();

                // The refreshed positions may leave nothing the DEM files can cover. That case is
                // reported as a failure rather than applied as an empty change.
                if (!DemFiles.CanApply)
                {
                    _logger.LogWarning(
                        "Nothing to apply to project {ProjectId}: the {DemCount} DEM files give none of its rows a height",
                        project.ProjectId, DemFiles.Dems.Count);
                    failure = Resources.DEM_FailedToApply;
                    return;
                }

                // A nonzero KeptCount means some positions would keep their current elevation, so
                // the user must confirm. For example, 80 sampled and 20 kept fills the prompt with
                // 80 and 20. Declining returns with neither summary nor failure set, so no later
                // dialog appears.
                int kept = DemFiles.KeptCount;
                if (kept > 0 && !await _messageDialog.ShowConfirmAsync(Resources.DEM_Title,
                        DemDescriptions.Format(Resources.DEM_ConfirmPartialFormat, DemFiles.SampledCount, kept),
                        Resources.Button_Continue, Resources.Button_Cancel))
                {
                    _logger.LogDebug(
                        "Applying DEM files to project {ProjectId} was declined: {KeptCount} positions would keep their elevation",
                        project.ProjectId, kept);
                    return;
                }

                timing = FileApplyMetric.Start();
                _logger.LogDebug("Applying {DemCount} DEM files to project {ProjectId}",
                    DemFiles.Dems.Count, project.ProjectId);

                // The event is raised only after ApplyAsync returns without throwing; a failed or
                // cancelled apply raises nothing.
                summary = await DemFiles.ApplyAsync(project.ProjectId, ct);
                _events.Raise(new ProjectElevationChangedEvent(project.ProjectId));

                timing.Log(_logger, DemFiles.Dems.Count, project.ProjectId, summary.StationPositions, summary.ModelPositions);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                _logger.LogInformation(
                    "Applying DEM files to project {ProjectId} was cancelled after {ElapsedMs} ms",
                    project.ProjectId, timing.ElapsedMs);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to apply DEM files to project {ProjectId}", project.ProjectId);
                failure = Resources.DEM_FailedToApply;
            }
            finally
            {
                EndOperation();
            }

            // Dialogs are shown only after EndOperation, so IsProcessing is already false and the
            // buttons are usable while the message is up.
            if (failure is not null)
            {
                await _messageDialog.ShowAsync(Resources.Dialog_ErrorTitle, failure);
            }
            else if (summary is not null)
            {
                await _messageDialog.ShowAsync(Resources.Dialog_SuccessTitle,
                    DemDescriptions.Format(Resources.DEM_AppliedFromFilesFormat, summary.StationPositions, summary.ModelPositions));
                RequestClose?.Invoke();
            }
        }

        private async Task ApplyOnlineSourceAsync()
        {
            ProjectCoordinateDetails? project = SelectedProject;
            // Both selections are captured once, so changing them mid-operation does not alter
            // which host is used or named in messages.
            IOnlineElevationSource? source = SelectedOnlineSource;
            if (project is null || source is null)
                return;

            CancellationToken ct = BeginOperation(Resources.DEM_FetchingOnlineSource);
            OperationTiming timing = OnlineApplyMetric.Start();
            bool applied = false;
            string? failure = null;

            try
            {
                _logger.LogDebug("Applying online DEM from {Host} to project {ProjectId}", source.Host, project.ProjectId);

                await source.ApplyDigitalElevationModelToProjectAsync(project.ProjectId, ct);

                _events.Raise(new ProjectElevationChangedEvent(project.ProjectId));
                applied = true;

                timing.Log(_logger, source.Host, project.ProjectId);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                _logger.LogInformation(
                    "Applying the online DEM to project {ProjectId} was cancelled after {ElapsedMs} ms",
                    project.ProjectId, timing.ElapsedMs);
            }
            catch (ElevationServiceException ex)
            {
                // The service failure kind chooses the message format, and the host is filled into
                // the {0} placeholder.
                _logger.LogError("Online DEM service {Host} failed for project {ProjectId}: {ErrorMessage}",
                    source.Host, project.ProjectId, ex.Message);
                failure = string.Format(GetOnlineFailureMessageFormat(ex.Failure), source.Host);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to apply online DEM to project {ProjectId}", project.ProjectId);
                failure = Resources.DEM_FailedToApplyOnline;
            }
            finally
            {
                EndOperation();
            }

            if (failure is not null)
            {
                await _messageDialog.ShowAsync(Resources.Dialog_ErrorTitle, failure);
            }
            else if (applied)
            {
                await _messageDialog.ShowAsync(Resources.Dialog_SuccessTitle,
                    string.Format(Resources.DEM_AppliedFromOnlineFormat, source.Host));
                RequestClose?.Invoke();
            }
        }

        /// <summary>
        /// Any failure kind not listed falls back to the generic unavailable message.
        /// </summary>
        private static string GetOnlineFailureMessageFormat(ElevationServiceFailure failure) => failure switch
        {
            ElevationServiceFailure.RateLimited => Resources.DEM_OnlineServiceRateLimitedFormat,
            ElevationServiceFailure.ServerError => Resources.DEM_OnlineServiceServerErrorFormat,
            ElevationServiceFailure.Unreachable => Resources.DEM_OnlineServiceUnreachableFormat,
            ElevationServiceFailure.Timeout => Resources.DEM_OnlineServiceTimeoutFormat,
            _ => Resources.DEM_OnlineServiceUnavailableFormat,
        };

        private async Task ResetElevationAsync()
        {
            ProjectCoordinateDetails? project = SelectedProject;
            if (project is null)
                return;

            CancellationToken ct = BeginOperation(Resources.DEM_ResettingElevation);
            OperationTiming timing = ResetMetric.Start();
            bool reset = false;
            bool failed = false;

            try
            {
                await _resetDigitalElevationUseCase.ResetDigitalElevationAsync(project.ProjectId, ct);
                _events.Raise(new ProjectElevationChangedEvent(project.ProjectId));
                reset = true;

                timing.Log(_logger, project.ProjectId);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                _logger.LogInformation(
                    "Resetting the DEM elevation of project {ProjectId} was cancelled after {ElapsedMs} ms",
                    project.ProjectId, timing.ElapsedMs);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to reset DEM elevation for project {ProjectId}", project.ProjectId);
                failed = true;
            }
            finally
            {
                EndOperation();
            }

            // A successful reset closes the dialog with no success message; only a failure shows a
            // dialog, with an OK button.
            if (failed)
                await _messageDialog.ShowAsync(Resources.Dialog_ErrorTitle, Resources.DEM_ResetElevationFailed, Resources.Button_OK);
            else if (reset)
                RequestClose?.Invoke();
        }

        /// <summary>
        /// Setting IsProcessing here disables every apply command through OnIsProcessingChanged.
        /// The token returned is the one CancelOrCloseAsync cancels through _operation.
        /// </summary>
        private CancellationToken BeginOperation(string status)
        {
            _operation = new CancellationTokenSource();
            IsProcessing = true;
            StatusMessage = status;
            return _operation.Token;
        }

        private void EndOperation()
        {
            // Nulling the field makes a later Close press close the dialog instead of asking to
            // cancel.
            _operation?.Dispose();
            _operation = null;
            StatusMessage = string.Empty;
            IsProcessing = false;
        }

        private async Task CancelOrCloseAsync()
        {
            CancellationTokenSource? operation = _operation;
            // With no running operation, the button closes the dialog at once without asking for
            // confirmation.
            if (operation is null)
            {
                RequestClose?.Invoke();
                return;
            }

            // The confirmation dialog is asynchronous, so a fast operation may have
            // finished — or even been replaced — by the time the answer comes back.
            if (await _messageDialog.ShowConfirmCancelAsync(Resources.DEM_Title) && ReferenceEquals(_operation, operation))
                operation.Cancel();
        }

        /// <summary>
        /// Only these three DemFiles properties affect this view model's bindings; all other names
        /// are ignored.
        /// </summary>
        private void OnDemFilesPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(DemFilesViewModel.CanApply):
                    NotifyApplyStateChanged();
                    break;
                case nameof(DemFilesViewModel.IsBusy):
                    OnPropertyChanged(nameof(ShowProgress));
                    OnPropertyChanged(nameof(ProgressMessage));
                    break;
                case nameof(DemFilesViewModel.StatusMessage):
                    OnPropertyChanged(nameof(ProgressMessage));
                    break;
            }
        }

        /// <summary>
        /// Raises both the binding notifications and the command CanExecute re-queries. Any change
        /// to a value the Can* properties read must call this, or buttons keep a stale enabled
        /// state.
        /// </summary>
        private void NotifyApplyStateChanged()
        {
            OnPropertyChanged(nameof(CanApplyFile));
            OnPropertyChanged(nameof(CanApplyOnline));
            OnPropertyChanged(nameof(CanApplyReset));
            OnPropertyChanged(nameof(CanApplyToProject));
            ApplyFileSourceCommand.NotifyCanExecuteChanged();
            ApplyOnlineSourceCommand.NotifyCanExecuteChanged();
            ApplyToProjectCommand.NotifyCanExecuteChanged();
            ResetElevationCommand.NotifyCanExecuteChanged();
        }

        private void UpdateOnlineWarning(ProjectCoordinateDetails? project)
        {
            // Cleared first, so every early return and every failed transform leaves no warning
            // shown.
            OnlineWarning = string.Empty;

            // An EPSG code of zero or less is treated as unknown, so coverage is not checked.
            if (SelectedOnlineSource is null || project is null || project.Epsg <= 0)
                return;

            try
            {
                // The project extent is moved into the source's coordinate system before the
                // containment test, so both extents are compared in the same units.
                CoordinateExtent transformed = _coordinateTransformerUseCase.TransformExtent(
                    project.Extent, project.Epsg, SelectedOnlineSource.Epsg);

                OnlineWarning = transformed.IsWithin(SelectedOnlineSource.Extent)
                    ? string.Empty
                    : Resources.DEM_NotWithinApiArea;
            }
            catch (ArgumentException exception)
            {
                _logger.LogWarning(
                    "Could not transform the extent of project {ProjectId} (EPSG:{Epsg}) to check the online coverage: {ErrorMessage}",
                    project.ProjectId, project.Epsg, exception.Message);
            }
        }

        partial void OnSelectedProjectChanged(ProjectCoordinateDetails? value)
        {
            // Loading positions is fire-and-forget; LoadTargetsAsync handles its own errors and
            // cancels any earlier load.
            NotifyApplyStateChanged();
            UpdateOnlineWarning(value);
            _ = LoadTargetsAsync(value);
        }

        partial void OnIsProcessingChanged(bool value)
        {
            NotifyApplyStateChanged();
            OnPropertyChanged(nameof(CloseButtonText));
            OnPropertyChanged(nameof(ShowProgress));
            OnPropertyChanged(nameof(ProgressMessage));
        }

        /// <summary>
        /// Setting FileSource true sets ResetSource false, whose handler then leaves FileSource
        /// alone because its value is false, so the two handlers do not loop.
        /// </summary>
        partial void OnFileSourceChanged(bool value)
        {
            if (value)
                ResetSource = false;

            OnPropertyChanged(nameof(IsOnlineSource));
            NotifyApplyStateChanged();
        }

        partial void OnResetSourceChanged(bool value)
        {
            if (value)
                FileSource = false;

            OnPropertyChanged(nameof(IsOnlineSource));
            // ApplyButtonText depends only on ResetSource, so it is raised here and not in the
            // FileSource handler.
            OnPropertyChanged(nameof(ApplyButtonText));
            NotifyApplyStateChanged();
        }

        /// <summary>
        /// ProgressMessage falls back to StatusMessage when DemFiles is idle, so it must refresh
        /// whenever StatusMessage changes.
        /// </summary>
        partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(ProgressMessage));

        /// <summary>
        /// The coverage warning depends on the source's extent and EPSG code as well as the
        /// project, so a new source triggers a recheck.
        /// </summary>
        partial void OnSelectedOnlineSourceChanged(IOnlineElevationSource? value) =>
            UpdateOnlineWarning(SelectedProject);
    }
}
