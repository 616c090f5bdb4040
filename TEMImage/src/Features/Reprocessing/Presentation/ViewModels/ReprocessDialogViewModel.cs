/*
 * Builds editable controls from a processing settings snapshot, tracks whether the edits differ
 * from the values shown at opening, and runs the reprocess use case on a worker task. BuildEditors
 * wraps each settings section in an in-memory setting, subscribes to its change events and
 * regenerates the controls. It runs at construction, on Reset and on RestoreDefaults. IsRunning
 * and HasChanges drive all derived flags and command availability. A single button either starts a
 * run or, while one is active, asks to cancel it through the shared cancellation token source.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation;
using TEMImage.Shared.ApplicationSettings.Settings;
using Microsoft.Extensions.Logging;
using TEMImage.Features.BooleanFiltering.Settings;
using TEMImage.Features.DataStacking.Settings;
using TEMImage.Features.Reprocessing.Domain;
using TEMImage.Features.Reprocessing.Domain.UseCases.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Localization.Interfaces;
using TEMImage.Shared.Processing;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Reprocessing.Presentation.ViewModels;

/// <summary>
/// ViewModel for the reprocess dialog: shows the project's processing settings as editable
/// controls and runs <see cref="IReprocessProjectUseCase"/> with the edited values.
/// </summary>
public sealed partial class ReprocessDialogViewModel : ObservableObject
{
    /// <summary>
    /// Input width passed to both editor builders.
    /// </summary>
    private const int InputWidth = 100;

    private readonly long _projectId;
    private readonly InstrumentType _instrument;
    private readonly IReprocessProjectUseCase _reprocess;
    private readonly IMessageDialog _messageDialog;
    private readonly ILocalizationService _l;
    private readonly ILogger<ReprocessDialogViewModel> _logger;
    private readonly IProcessingSettingsProvider _settingsProvider;
    private readonly Shared.Interfaces.IDispatcher _dispatcher;

    /// <summary>
    /// The settings as serialized when the dialog was opened. Baseline for <see cref="HasChanges"/>
    /// and the source for <see cref="Reset"/>.
    /// </summary>
    private string _initialJson;

    /// <summary>
    /// Replaced on every BuildEditors call. CurrentSettings reads their Value, so these always
    /// mirror what the visible editors hold.
    /// </summary>
    private ISetting _highSetting;
    private ISetting _lowSetting;
    private ISetting _stackingSetting;

    [ObservableProperty] private Control _filterSettingsEditor;
    [ObservableProperty] private Control _filterSettingsLM;
    [ObservableProperty] private Control _filterSettingsHM;
    [ObservableProperty] private Control _stackingSettingsEditor;
    /// <summary>
    /// Changing this refreshes the derived flags and re-evaluates CanExecute for all three
    /// commands.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsNotRunning), nameof(CanReprocess), nameof(CanReprocessOrIsRunning), nameof(ShowNoChangesHint), nameof(ReprocessTooltip))] [NotifyCanExecuteChangedFor(nameof(ReprocessButtonClickCommand), nameof(ResetCommand), nameof(RestoreDefaultsCommand))] private bool _isRunning;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanReprocess), nameof(CanReprocessOrIsRunning), nameof(ShowNoChangesHint), nameof(ReprocessTooltip))] [NotifyCanExecuteChangedFor(nameof(ReprocessButtonClickCommand), nameof(ResetCommand))] private bool _hasChanges;
    [ObservableProperty] private double _progressValue;
    [ObservableProperty] private string _progressMessage = string.Empty;
    [ObservableProperty] private string _reprocessButtonText = Resources.Reprocess_Button;

    /// <summary>
    /// Non-null only during a run: it is created in RunReprocessAsync and disposed and cleared in
    /// its finally block.
    /// </summary>
    private CancellationTokenSource _cts;

    public string HeaderText { get; }
    public bool IsNotRunning => !IsRunning;
    /// <summary>
    /// This is the button's CanExecute, so the button stays enabled while running and can act as
    /// Cancel even when nothing was edited.
    /// </summary>
    public bool CanReprocessOrIsRunning => HasChanges || IsRunning;
    public bool CanReprocess => IsNotRunning && HasChanges;
    public bool ShowNoChangesHint => IsNotRunning && !HasChanges;
    /// <summary>
    /// A null tooltip when the button is usable, so the no-changes hint shows only on a disabled
    /// button.
    /// </summary>
    public string ReprocessTooltip => CanReprocessOrIsRunning ? null : Resources.Reprocess_NoChangesHint;
    public bool ShowSettingsUnreadableWarning { get; }

    public event Action<bool?> CloseRequested;

    public ReprocessDialogViewModel(
        long projectId,
        string projectName,
        InstrumentType instrument,
        ProcessingSettings initialSettings,
        IReprocessProjectUseCase reprocess,
        IMessageDialog messageDialog,
        ILocalizationService localization,
        IProcessingSettingsProvider settingsProvider,
        ILogger<ReprocessDialogViewModel> logger,
        Shared.Interfaces.IDispatcher dispatcher,
        bool settingsUnreadable = false)
    {
        _projectId = projectId;
        _instrument = instrument;
        _reprocess = reprocess;
        _messageDialog = messageDialog;
        _l = localization;
        _settingsProvider = settingsProvider;
        _logger = logger;
        _dispatcher = dispatcher;
        ShowSettingsUnreadableWarning = settingsUnreadable;

        HeaderText = _l.GetString("Reprocess_HeaderFormat", projectName);

        // BuildEditors runs while _initialJson is still null, so its UpdateHasChanges leaves
        // HasChanges false. The baseline is then serialized from the editors' values rather than
        // from initialSettings directly.
        BuildEditors(initialSettings);
        _initialJson = ProcessingSettingsSerializer.Serialize(CurrentSettings());
    }

    private void BuildEditors(ProcessingSettings settings)
    {
        // Detaches the previous instances so they stop triggering UpdateHasChanges once the
        // editors are replaced.
        if (_highSetting != null) _highSetting.PropertyChanged -= OnEditorChanged;
        if (_lowSetting != null) _lowSetting.PropertyChanged -= OnEditorChanged;
        if (_stackingSetting != null) _stackingSetting.PropertyChanged -= OnStackingChanged;

        // Defaults to 10 unless the application supplies a double resource. The filter stacks get
        // it truncated to int, while the stacking editor gets the double.
        double fontSize = 10;
        if (Avalonia.Application.Current?.TryGetResource("FontSize.Small", out var v) == true && v is double d)
            fontSize = d;

        string[] advancedSettingNames = ["TxSettings", "SpikeSettings", "EnoughPointsSettings"];

        var high = new InMemorySetting<FilterSettingsMoment>(settings.Filtering.highMoment, "highMoment");
        var low = new InMemorySetting<FilterSettingsMoment>(settings.Filtering.lowMoment, "lowMoment");
        _highSetting = high;
        _lowSetting = low;
        _highSetting.PropertyChanged += OnEditorChanged;
        _lowSetting.PropertyChanged += OnEditorChanged;

        // Filter editors are built with developer false, whereas the stacking editor below uses
        // developer true.
        FilterSettingsHM = SettingsEditorGenerator.BuildToggleableCategoryStack(
            _highSetting, developer: false, advancedSettingNames, (int)fontSize, InputWidth);
        FilterSettingsLM = SettingsEditorGenerator.BuildToggleableCategoryStack(
            _lowSetting, developer: false, advancedSettingNames, (int)fontSize, InputWidth);

        var stacking = new InMemorySetting<StackingSettings>(settings.Stacking, "Datastacking");
        _stackingSetting = stacking;
        _stackingSetting.PropertyChanged += OnStackingChanged;

        // Settings that don't apply to the sTEM are hidden from the stacking editor.
        string[] nonRelevantSettingNames = _instrument.Is_sTEM() ? ["MinDistanceThreshold", "MinRawPerStation"] : null;
        // For instruments other than sTEM, null is passed as the list of names to hide.
        StackingSettingsEditor = SettingRowsEditor.Build(stacking, typeof(StackingSettings), developer: true, nonRelevantSettingNames, fontSize, InputWidth);

        // Recomputed after every rebuild, so Reset and RestoreDefaults update the command states.
        // For example, defaults that serialize identically to the baseline give HasChanges false.
        UpdateHasChanges();
    }

    private void OnEditorChanged(object sender, PropertyChangedEventArgs e) => UpdateHasChanges();

    private void OnStackingChanged(object sender, PropertyChangedEventArgs e) => UpdateHasChanges();

    /// <summary>
    /// Builds a fresh object from the editors on each call. It throws InvalidOperationException if
    /// BuildEditors has not yet created a section.
    /// </summary>
    private ProcessingSettings CurrentSettings() => new()
    {
        Filtering = new FilterSettings
        {
            highMoment = (FilterSettingsMoment)_highSetting?.Value ?? throw new InvalidOperationException("High moment settings not initialized"),
            lowMoment = (FilterSettingsMoment)_lowSetting?.Value ?? throw new InvalidOperationException("Low moment settings not initialized"),
        },
        Stacking = (StackingSettings)_stackingSetting?.Value ?? throw new InvalidOperationException("Stacking settings not initialized"),
    };

    private void UpdateHasChanges()
    {
        var current = ProcessingSettingsSerializer.Serialize(CurrentSettings());
        // Compares serialized strings, not objects. A null baseline always yields false.
        HasChanges = _initialJson != null && current != _initialJson;
    }

    /// <summary>
    /// Enabled only when idle and edited. If the baseline fails to deserialize to a value, the
    /// editors are left as they are.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReprocess))]
    private void Reset()
    {
        var settings = ProcessingSettingsSerializer.Deserialize(_initialJson);
        if (settings == null) return;
        BuildEditors(settings);
    }

    /// <summary>
    /// Allowed whenever idle, even without edits. The resulting HasChanges is still measured
    /// against the opening baseline, not against the defaults.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsNotRunning))]
    private void RestoreDefaults() => BuildEditors(_settingsProvider.BuildFromApplicationSettings());

    /// <summary>
    /// Concurrent executions let a second click enter while the first click's run is still awaited.
    /// Without this, the command would be blocked during the run and could not cancel it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanReprocessOrIsRunning), AllowConcurrentExecutions = true)]
    private async Task ReprocessButtonClick()
    {
        if (_cts != null && IsRunning)
        {
            // _cts is checked again after the dialog closes, because the run may have finished and
            // cleared it while the user was deciding.
            if (await _messageDialog.ShowConfirmCancelAsync(Resources.Reprocess_CancelTitle) && _cts != null) await _cts.CancelAsync();
            return;
        }

        await RunReprocessAsync();
    }

    /// <summary>
    /// Returns false if the user cancels closing (a reprocess is running and they chose to keep going).
    /// </summary>
    public async Task<bool> ConfirmCloseAsync()
    {
        // Closing is allowed immediately when idle. After a confirmed cancel it returns true
        // without waiting for the run to finish.
        if (!IsRunning) return true;
        if (await _messageDialog.ShowConfirmCancelAsync(Resources.Reprocess_CancelTitle))
        {
            if (_cts != null) await _cts.CancelAsync();
            return true;
        }
        return false;
    }

    private async Task RunReprocessAsync()
    {
        // Settings are captured on the calling thread before the work starts, so the run uses the
        // values as they were at the click.
        var settings = CurrentSettings();

        IsRunning = true;
        ProgressValue = 0;
        ReprocessButtonText = Resources.Button_Cancel;
        ProgressMessage = _l["Reprocess_Starting"];
        // Each run gets its own token source, which ReprocessButtonClick and ConfirmCloseAsync
        // cancel.
        _cts = new CancellationTokenSource();

        // Progress reports are posted to the UI thread through the dispatcher.
        var progress = new Progress<ReprocessProgress>(report => _dispatcher.Post(() =>
        {
            // The fraction goes straight to the progress bar, and the message comes from
            // DescribeStage.
            ProgressValue = report.Fraction;
            ProgressMessage = DescribeStage(report);
        }));

        try
        {
            var token = _cts.Token;
            // The use case runs on a thread-pool task with the token. Cancellation surfaces as
            // OperationCanceledException, which the catch below handles.
            await Task.Run(() => _reprocess.ReprocessAsync(_projectId, settings, progress, token), token);
            ProgressMessage = _l["Reprocess_Completed"];
            // Success requests the dialog to close with a true result.
            CloseRequested?.Invoke(true);
        }
        catch (OperationCanceledException)
        {
            // On cancel, the bar resets and the dialog stays open so the user can edit and retry.
            ProgressValue = 0;
            ProgressMessage = _l["Reprocess_Cancelled"];
        }
        catch (Exception ex)
        {
            // Other failures are logged with the project id. The user sees the exception message,
            // and the dialog stays open.
            _logger.LogError(ex, "Reprocessing failed for project {ProjectId}", _projectId);
            ProgressValue = 0;
            ProgressMessage = _l["Reprocess_Failed"];
            await _messageDialog.ShowAsync(_l["Reprocess_Failed"], _l.GetString("Reprocess_FailedWithError", ex.Message));
        }
        finally
        {
            // IsRunning false re-enables the commands and restores the button label. The token
            // source is disposed and cleared so a later click starts a new run.
            ReprocessButtonText = Resources.Reprocess_Button;
            IsRunning = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// The raw filtering and stacking stages pass Current and Total as format arguments, for
    /// example 3 and 10. Any unlisted stage yields an empty message.
    /// </summary>
    private string DescribeStage(ReprocessProgress progress) => progress.Stage switch
    {
        ReprocessStage.LoadingFiles => _l["Reprocess_Progress_LoadingFiles"],
        ReprocessStage.FilteringRaw => _l.GetString("Reprocess_Progress_FilteringRaw", progress.Current, progress.Total),
        ReprocessStage.StackingRaw => _l.GetString("Reprocess_Progress_StackingRaw", progress.Current, progress.Total),
        ReprocessStage.FilteringStations => _l["Reprocess_Progress_FilteringStations"],
        ReprocessStage.SavingSettings => _l["Reprocess_Progress_SavingSettings"],
        ReprocessStage.Complete => _l["Reprocess_Completed"],
        _ => string.Empty
    };
}
