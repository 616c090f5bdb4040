/*
 * Tracks one mean-resistivity map generation run in a progress window. The constructor subscribes
 * to progress events. UpdateInfo picks the run by inversion run id and optional grid set id, then
 * resets all display state. The event handler drops events for other runs and maps each process
 * state onto the bound properties. RequestCancel passes cancellation to the coordinator, and
 * Dispose removes the event subscription.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;
using TEMImage.Features.MeanResistivityMaps.Service.Interfaces;
using TEMImage.Shared.Events.Events.MeanResistivityMaps;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Types;
using Resources = TEMImage.Lang.Resources;

namespace TEMImage.Features.MeanResistivityMaps.Presentation.ViewModels;

/// <summary>
/// Progress window that follows an arbitrary mean-resistivity map generation
/// run, identified by inversion run and (optionally) existing grid set.
/// </summary>
public sealed partial class MeanResistivityMapsProgressWindowViewModel
    : ObservableObject, IUpdateWithInfo, IDisposable
{
    private readonly IEventSystem _eventSystem;
    private readonly IMeanResistivityMapsCoordinator _coordinator;
    /// <summary>
    /// Together with _gridSetId this identifies the tracked run; it stays at its defaults (0 and
    /// null) until UpdateInfo receives dialog info.
    /// </summary>
    private long _inversionRunId;
    private long? _gridSetId;

    /// <summary>
    /// Progress, the layer counters and the status text change only on Running events; Finished,
    /// Failed and Cancelled events leave them at their last values.
    /// </summary>
    [ObservableProperty] private double _progress;
    [ObservableProperty]
    private string _statusText = Resources.MeanRes_Working;
    [ObservableProperty] private bool _isIndeterminate = true;
    [ObservableProperty] private int _currentLayer;
    [ObservableProperty] private int _totalLayers;
    [ObservableProperty] private bool _isCompleted;
    [ObservableProperty] private bool _isCanceled;
    [ObservableProperty] private bool _isFailed;
    [ObservableProperty] private string? _completionMessage;

    /// <summary>Whether the Cancel button should be enabled.</summary>
    public bool CanCancel =>
        !IsCompleted && !IsCanceled && !IsFailed;

    /// <summary>Layer counter shown under the progress bar.</summary>
    public string LayerProgressText =>
        TotalLayers <= 0
            ? string.Empty
            : string.Format(
                Resources.MeanRes_LayerProgress,
                CurrentLayer,
                TotalLayers);

    /// <summary>Initializes the progress window with the event system.</summary>
    /// <param name="eventSystem">The event system.</param>
    /// <param name="coordinator">The mean-resistivity-maps coordinator.</param>
    public MeanResistivityMapsProgressWindowViewModel(
        IEventSystem eventSystem,
        IMeanResistivityMapsCoordinator coordinator)
    {
        _eventSystem = eventSystem;
        _coordinator = coordinator;
        _eventSystem.Subscribe<MeanResistivityMapsProgressEvent>(
            this,
            OnProgressUpdated);
    }

    /// <inheritdoc />
    public void UpdateInfo(object info)
    {
        // Other info types are ignored, so the window keeps following whatever run it had before.
        if (info is not MeanResistivityMapsProgressDialogInfo dialogInfo)
        {
            return;
        }

        _inversionRunId = dialogInfo.InversionRunId;
        _gridSetId = dialogInfo.GridSetId;
        StatusText = Resources.MeanRes_Working;
        IsIndeterminate = true;
        Progress = 0;
        CurrentLayer = 0;
        TotalLayers = 0;
        IsCompleted = false;
        IsCanceled = false;
        IsFailed = false;
        CompletionMessage = null;

        // If the coordinator reports no active operation, the run ended before the window opened,
        // and no event will arrive to close it out. Marking it completed here disables Cancel at
        // once.
        if (!_coordinator.HasActiveOperation(_inversionRunId, _gridSetId))
        {
            IsCompleted = true;
        }
    }

    /// <summary>Requests cancellation of the running map generation.</summary>
    public void RequestCancel()
    {
        // After a terminal state, or after a first cancel, this stops repeat cancel requests to
        // the coordinator.
        if (!CanCancel)
        {
            return;
        }

        _coordinator.RequestCancel(_inversionRunId, _gridSetId);
        // Set locally at once rather than waiting for a Cancelled event, so the Cancel button
        // disables immediately.
        IsCanceled = true;
    }

    /// <summary>Unsubscribes from the event system.</summary>
    public void Dispose()
    {
        _eventSystem.Unsubscribe<MeanResistivityMapsProgressEvent>(this);
    }

    private void OnProgressUpdated(object? sender, MeanResistivityMapsProgressEvent e)
    {
        // The grid set ids are compared as nullable values, so an event with a null id matches
        // only a window tracking a null id.
        if (e.InversionRunId != _inversionRunId || e.GridSetId != _gridSetId)
        {
            return;
        }

        switch (e.State)
        {
            case ProcessState.Running:
                // A blank or whitespace status from the event falls back to the default working
                // text.
                StatusText = string.IsNullOrWhiteSpace(e.StatusText)
                    ? Resources.MeanRes_Working
                    : e.StatusText;
                Progress = e.ProgressPercentage;
                IsIndeterminate = e.IsIndeterminate;
                CurrentLayer = e.CurrentLayer;
                TotalLayers = e.TotalLayers;
                break;
            case ProcessState.Finished:
                IsCompleted = true;
                break;
            case ProcessState.Failed:
                // The failure text is kept in CompletionMessage; StatusText keeps its last Running
                // value.
                CompletionMessage = e.StatusText;
                IsFailed = true;
                break;
            case ProcessState.Cancelled:
                IsCanceled = true;
                break;
        }
    }

    /// <summary>
    /// LayerProgressText is computed, so it needs an explicit notification whenever either layer
    /// counter changes.
    /// </summary>
    partial void OnCurrentLayerChanged(int value)
    {
        OnPropertyChanged(nameof(LayerProgressText));
    }

    partial void OnTotalLayersChanged(int value)
    {
        OnPropertyChanged(nameof(LayerProgressText));
    }

    /// <summary>
    /// Each of the three terminal flags feeds CanCancel, so every flag change re-raises it for the
    /// Cancel button binding.
    /// </summary>
    partial void OnIsCompletedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCancel));
    }

    partial void OnIsCanceledChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCancel));
    }

    partial void OnIsFailedChanged(bool value)
    {
        OnPropertyChanged(nameof(CanCancel));
    }
}
