/*
 * Drives the line-configuration page of one project. LoadAsync fills Configs and builds the
 * settings editor. Each row's activate and delete callbacks, and the line-file import command,
 * first take the shared division gate. Every write then goes through RunPartitionWriteAsync, which
 * shows the progress dialog and runs the write inside the partition change workflow on a
 * background thread. Afterwards it reloads the list and raises the plot and section-selection
 * events. Activate and delete reread the configurations before writing, so a row that has
 * vanished, or one being activated that is already active, only causes a reload. IsBusy and Status
 * change only while a write runs.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Features.LineIntervals.Domain.UseCases.Interfaces;
using TEMImage.Features.LineIntervals.Presentation.Infrastructure;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation;
using TEMImage.Shared.Events.Events.Projects;
using TEMImage.Shared.Events.Events.Selection;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.UI.Settings;
using TEMImage.Lang;

namespace TEMImage.Features.LineIntervals.Presentation.ViewModels;

// <summary>
// Viewmodel for the page listing the line configurations of the open project.
// </summary>
public partial class LineConfigManagerViewModel : ObservableObject
{
    private readonly int _projectId;
    /// <summary>
    /// Used only as the scope of SelectFirstSectionRequestEvent, so the section selection reaches
    /// the right workspace.
    /// </summary>
    private readonly string _workspaceScope;
    private readonly ILineConfigRepository _configs;
    private readonly ILineConfigActivationRepository _activation;
    private readonly IDeleteLineConfigUseCase _delete;
    private readonly IImportLineFileAsConfigUseCase _import;
    /// <summary>
    /// Shared gate for division-family operations: TryBegin returns null while another one holds
    /// it, and the returned token releases it when disposed.
    /// </summary>
    private readonly ILineDivisionGate _gate;
    private readonly ILineDivisionProgressDialog _progressDialog;
    private readonly ILinePartitionChangeWorkflow _partitionChanges;
    private readonly ILineToolCapabilityRepository _capabilities;
    private readonly ISetting<LineToolsSettings> _lineToolsSettings;
    private readonly IFilePickerService _filePicker;
    private readonly IEventSystem _events;
    private readonly IDispatcher _dispatcher;
    private readonly IMessageDialog _dialogs;
    private readonly ILogger<LineConfigManagerViewModel> _logger;

    /// <summary>
    /// True only between the start and the finally block of RunPartitionWriteAsync.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _hasConfigs;

    /// <summary>
    /// Generated settings editor for automatic division limits.
    /// </summary>
    public Control? SettingsEditor { get; private set; }

    /// <summary>
    /// Line configurations of the open project.
    /// </summary>
    public ObservableCollection<LineConfigItemViewModel> Configs { get; } = new();

    [ObservableProperty]
    private string _status = string.Empty;

    /// <summary>
    /// Only stores dependencies; nothing is shown until LoadAsync is called.
    /// </summary>
    public LineConfigManagerViewModel(
        int projectId,
        ILineConfigRepository configs,
        ILineConfigActivationRepository activation,
        IDeleteLineConfigUseCase delete,
        IImportLineFileAsConfigUseCase import,
        ILineDivisionGate gate,
        ILineDivisionProgressDialog progressDialog,
        ILinePartitionChangeWorkflow partitionChanges,
        ILineToolCapabilityRepository capabilities,
        ISetting<LineToolsSettings> lineToolsSettings,
        IFilePickerService filePicker,
        IEventSystem events,
        IDispatcher dispatcher,
        IMessageDialog dialogs,
        ILogger<LineConfigManagerViewModel> logger,
        string workspaceScope)
    {
        _projectId = projectId;
        _workspaceScope = workspaceScope;
        _configs = configs;
        _activation = activation;
        _delete = delete;
        _import = import;
        _gate = gate;
        _progressDialog = progressDialog;
        _partitionChanges = partitionChanges;
        _capabilities = capabilities;
        _lineToolsSettings = lineToolsSettings;
        _filePicker = filePicker;
        _events = events;
        _dispatcher = dispatcher;
        _dialogs = dialogs;
        _logger = logger;
    }

    /// <summary>
    /// Raised when the page requests to be closed.
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <summary>
    /// Loads the configurations of the open project.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        try
        {
            IReadOnlyList<LineConfigSummary> loaded = await _dispatcher.RunInBackground(
                () => _configs.GetConfigsAsync(_projectId, ct), ct);

            Configs.Clear();
            foreach (LineConfigSummary config in loaded)
            {
                // Each row calls back into ActivateAsync or DeleteAsync, so row actions share this
                // view model's gate and refresh logic.
                Configs.Add(new LineConfigItemViewModel(config, ActivateAsync, DeleteAsync));
            }

            HasConfigs = Configs.Count > 0;
            bool supportsAutoDivision = await _dispatcher.RunInBackground(
                () => _capabilities.SupportsAutoDivisionAsync(_projectId, ct), ct);
            // Without automatic division support, the minimum line length setting has no effect,
            // so it is left out of the generated editor.
            string[]? hiddenSettings = supportsAutoDivision ? null : new[] { nameof(LineToolsSettings.MinLineLengthMeters) };
            SettingsEditor = SettingsEditorGenerator.BuildLabelInputRows(
                _lineToolsSettings,
                typeof(LineToolsSettings),
                developer: false,
                ignore: hiddenSettings);
            // SettingsEditor is a plain property with a private setter, so the change must be
            // raised by hand for the view to rebind.
            OnPropertyChanged(nameof(SettingsEditor));
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, which lets the failure path of
            // RunPartitionWriteAsync call LoadAsync without raising a second exception.
            _logger.LogError(ex, "Loading line configurations failed for project {ProjectId}", _projectId);
        }
    }

    private async Task ActivateAsync(LineConfigItemViewModel item)
    {
        using IDisposable? token = _gate.TryBegin();
        // The token lives until this method returns, so the gate stays held through the write and
        // the reload that follows it; null means another operation is running.
        if (token is null)
        {
            await ShowBusyAsync();
            return;
        }

        IReadOnlyList<LineConfigSummary> current;
        try
        {
            // Reads a fresh list instead of trusting the row, since the row's state may be stale
            // by the time the gate is acquired.
            current = await _dispatcher.RunInBackground(
                () => _configs.GetConfigsAsync(_projectId));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reading line configuration {ConfigId} before activation failed", item.ConfigId);
            await _dialogs.ShowAsync(Resources.LineConfig_DialogTitle, Resources.LineDivision_Failed);
            return;
        }

        LineConfigSummary? target = current.SingleOrDefault(config => config.ConfigId == item.ConfigId);
        // A configuration that is gone or already active needs no write; the reload just brings
        // the list up to date.
        if (target is null || target.IsActive)
        {
            await LoadAsync();
            return;
        }

        await RunPartitionWriteAsync(async ct =>
        {
            await _activation.ActivateConfigAsync(item.ConfigId, ct);
            // Activation always counts as a partition change, so a successful run reloads and
            // requests selection of the first section.
            return true;
        }, Resources.LineDivision_Failed,
            ex => _logger.LogError(
                ex,
                "Activating line configuration {ConfigId} failed",
                item.ConfigId),
            refreshAfterAnyWrite: false);
    }

    private async Task DeleteAsync(LineConfigItemViewModel item)
    {
        (string title, string body) = LineConfigDeletePrompt.For(item.Kind);

        // The confirmation comes before the gate is taken, so the gate is not held while the
        // dialog waits for the user.
        bool confirmed = await _dialogs.ShowConfirmAsync(
            title, body, Resources.Button_Delete, Resources.Button_Cancel);
        if (!confirmed)
        {
            return;
        }

        using IDisposable? token = _gate.TryBegin();
        if (token is null)
        {
            await ShowBusyAsync();
            return;
        }

        IReadOnlyList<LineConfigSummary> current;
        try
        {
            current = await _dispatcher.RunInBackground(
                () => _configs.GetConfigsAsync(_projectId));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reading line configuration {ConfigId} before deletion failed", item.ConfigId);
            await _dialogs.ShowAsync(Resources.LineConfig_DialogTitle, Resources.LineDivision_Failed);
            return;
        }

        LineConfigSummary? target = current.SingleOrDefault(config => config.ConfigId == item.ConfigId);
        if (target is null)
        {
            await LoadAsync();
            return;
        }
        // Captured from the fresh read before deletion: only deleting the active configuration
        // changes the partition.
        bool changesActivePartition = target.IsActive;

        // refreshAfterAnyWrite is true because the row disappears even when the partition is
        // unchanged. For example, deleting an inactive configuration makes the write return false,
        // yet the list is reloaded and the outcome is Changed.
        await RunPartitionWriteAsync(
            async ct =>
            {
                await _delete.ExecuteAsync(_projectId, item.ConfigId, ct);
                return changesActivePartition;
            },
            Resources.LineDivision_Failed,
            ex => _logger.LogError(
                ex,
                "Deleting line configuration {ConfigId} failed",
                item.ConfigId),
            refreshAfterAnyWrite: true);
    }

    [RelayCommand]
    private async Task BrowseAsync(Window owner)
    {
        // A null picker result is treated like a cancelled pick.
        IReadOnlyList<FilePickResult> picked = (await _filePicker.PickFilesAsync(new FilePickOptions
        {
            Title = Resources.Import_SelectLineFile,
            Patterns = new[] { "*.lin" },
            AllowMultiple = false
        }, owner)) ?? (IReadOnlyList<FilePickResult>)Array.Empty<FilePickResult>();

        if (picked.Count == 0)
        {
            return;
        }

        // AllowMultiple is false, so only the first pick is used.
        string path = picked[0].Path;
        using IDisposable? token = _gate.TryBegin();
        if (token is null)
        {
            await ShowBusyAsync();
            return;
        }

        int created = 0;
        var outcome = await RunPartitionWriteAsync(
            async ct =>
            {
                created = await _import.ExecuteAsync(_projectId, path, ct);
                // Zero imported lines counts as no change, so nothing is refreshed.
                return created > 0;
            },
            Resources.LineConfig_BrowseFailed,
            ex => _logger.LogError(
                ex,
                "Loading a line file as a configuration failed for project {ProjectId}",
                _projectId),
            refreshAfterAnyWrite: false);

        // Unchanged is returned only when the import succeeded but created nothing; a failure has
        // already shown its own dialog inside RunPartitionWriteAsync.
        if (outcome == PartitionWriteOutcome.Unchanged)
        {
            await _dialogs.ShowAsync(
                Resources.LineConfig_DialogTitle,
                Resources.LineConfig_BrowseNoLines);
        }
    }

    [RelayCommand]
    private void Close()
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Outcome of RunPartitionWriteAsync; only the import command inspects it.
    /// </summary>
    private enum PartitionWriteOutcome
    {
        Failed,
        Unchanged,
        Changed
    }

    /// <summary>
    /// Runs a division-family write under the shared gate and, on success, refreshes the list,
    /// every workspace, and every open graph. The write receives the cancellation token the
    /// progress dialog uses for Cancel. Returns whether the write failed, left the partition
    /// unchanged, or changed it.
    /// </summary>
    private async Task<PartitionWriteOutcome> RunPartitionWriteAsync(
        Func<CancellationToken, Task<bool>> write,
        string failureMessage,
        Action<Exception> logFailure,
        bool refreshAfterAnyWrite)
    {
        IsBusy = true;
        Status = Resources.LineDivision_Assigning;
        // Records the write's own result. The catch block uses it to still request section
        // selection when the write changed the partition but a later step threw.
        bool partitionChanged = false;

        try
        {
            // Holds the workflow's result, not the raw write result; this value decides whether a
            // reload is skipped.
            bool changed = false;

            await _progressDialog.RunAsync(
                Resources.LineConfig_DialogTitle,
                Resources.LineDivision_Assigning,
                async progress =>
                {
                    changed = await _dispatcher.RunInBackground(
                        () => _partitionChanges.ExecuteAsync(
                            _projectId,
                            async ct =>
                            {
                                bool result = await write(ct);
                                partitionChanged = result;
                                return result;
                            },
                            progress));
                });

            // With no change and no forced refresh, the list and graphs are left untouched.
            if (!changed && !refreshAfterAnyWrite)
            {
                return PartitionWriteOutcome.Unchanged;
            }

            await LoadAsync();
            _events.Raise(new ShowProjectRawDataPlotEvent(_projectId));
            if (changed)
            {
                // Section selection is requested only when the partition actually changed, since
                // the previous sections may no longer exist.
                _events.Raise(new SelectFirstSectionRequestEvent(_projectId, _workspaceScope));
            }

            // Also returned when nothing changed but refreshAfterAnyWrite forced the reload.
            return PartitionWriteOutcome.Changed;
        }
        catch (Exception ex)
        {
            // Reloading and redrawing after a failure keep the page consistent with whatever the
            // write managed to store before it threw.
            logFailure(ex);
            await LoadAsync();
            _events.Raise(new ShowProjectRawDataPlotEvent(_projectId));
            if (partitionChanged)
            {
                _events.Raise(new SelectFirstSectionRequestEvent(_projectId, _workspaceScope));
            }
            await _dialogs.ShowAsync(Resources.LineConfig_DialogTitle, failureMessage);
            return PartitionWriteOutcome.Failed;
        }
        finally
        {
            // Runs on every path, including the early Unchanged return and the failure path.
            IsBusy = false;
            Status = string.Empty;
        }
    }

    private Task ShowBusyAsync()
    {
        return _dialogs.ShowAsync(Resources.LineConfig_DialogTitle, Resources.LineDivision_Busy);
    }
}
