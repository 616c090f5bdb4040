/*
 * Acts as a Project Explorer node for one saved grid set. Toggling ShowOnMap loads and displays
 * the grid through the grid set port, or clears it, and reports the change to the owner through
 * the selection callbacks. Load progress comes from two places: the awaited port call and progress
 * events filtered by grid set id. Both write the same busy, status and layer fields, and
 * _lastLoadOperationState lets the load's finally block decide whether to keep a failure message.
 * Exports pick a path, call the port's PNG or GeoTIFF export and reuse the same busy and status
 * fields. The constructor subscribes to progress events and DisplayUnitChanged, and Dispose
 * removes both.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Events.Events.MeanResistivityMaps;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;
using TEMImage.Shared.Utilities;

namespace TEMImage.Features.Projects.Presentation.ViewModels;

/// <summary>
/// Represents a saved resistivity or conductivity grid set node in the Project Explorer.
/// Owns its own load lifecycle and "Show on map" checkbox state.
/// Supports exporting its layers as PNG + world-file GIS layers or as GeoTIFF.
/// </summary>
public sealed partial class GridSetNodeViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Selects which port export method runs, the file extension and patterns, and which title and
    /// result strings are used.
    /// </summary>
    private enum GeoExportFormat
    {
        PngWithWorldFile,
        GeoTiff
    }

    /// <summary>
    /// Appended to the file name offered in the save dialog, chosen by the display unit read at the
    /// start of the export.
    /// </summary>
    private const string ResistivityExportFileSuffix = "_mean_resistivity";
    private const string ConductivityExportFileSuffix = "_mean_conductivity";

    private readonly IResistivityGridSetPort   _gridSetPort;
    private readonly IMeanResistivityMapsProgressDialogPort _meanResistivityMapsProgressDialogPort;
    private readonly IEventSystem         _eventSystem;
    private readonly IMessageDialog       _dialogs;
    private readonly IFilePickerService   _filePicker;
    private readonly IResistivityMapOpacityPort _opacityService;
    private readonly ILogger<GridSetNodeViewModel> _logger;
    private readonly Action<long>         _onDeleted;
    private readonly Action<GridSetNodeViewModel> _onSelected;
    private readonly Action<GridSetNodeViewModel> _onUnselected;

    /// <summary>
    /// While true, OnShowOnMapChanged returns at once, so code can reset ShowOnMap without loading,
    /// clearing or invoking the callbacks.
    /// </summary>
    private bool              _suppressShowOnMapChange;
    /// <summary>
    /// Null at the start of each load, then set by progress events or the load's catch block; read
    /// in the load's finally block.
    /// </summary>
    private ProcessState?     _lastLoadOperationState;

    [ObservableProperty]
    private bool _showOnMap;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private double _loadProgressValue;

    [ObservableProperty]
    private int _loadCurrentLayer;

    [ObservableProperty]
    private int _loadTotalLayers;

    [ObservableProperty]
    private string _loadStatusText = string.Empty;

    [ObservableProperty]
    private bool _isLoadProgressIndeterminate = true;

    public long   Id { get; }
    public long   InversionRunId { get; }
    public string Name { get; }
    public DateTime CreatedUtc { get; }

    /// <summary>
    /// Raised from OnIsBusyChanged and OnLoadStatusTextChanged, because the generated setters only
    /// notify their own property.
    /// </summary>
    public bool HasLoadStatus => IsBusy && !string.IsNullOrWhiteSpace(LoadStatusText);

    public bool HasLoadLayerProgress => IsBusy && LoadTotalLayers > 0;

    /// <summary>
    /// With LoadCurrentLayer 3 and LoadTotalLayers 10 while busy, the resource format gets 3 and
    /// 10; when not busy, or when the total is 0, the text is empty.
    /// </summary>
    public string LoadLayerProgressText =>
        HasLoadLayerProgress
            ? string.Format(Resources.MeanRes_LayerProgress, LoadCurrentLayer, LoadTotalLayers)
            : string.Empty;

    public bool CanShowResistivityMapsProgressDialog => IsBusy;

    /// <summary>
    /// The value lives in the opacity port keyed by Id, not in this object. Changes smaller than
    /// 0.001 are dropped without notification, so setting 0.5004 over 0.5 does nothing.
    /// </summary>
    public float Opacity
    {
        get => _opacityService.GetOpacity(Id);
        set
        {
            if (Math.Abs(_opacityService.GetOpacity(Id) - value) < 0.001f) return;
            _opacityService.SetOpacity(Id, value);
            OnPropertyChanged();
        }
    }

    public GridSetNodeViewModel(
        long                          id,
        long                          inversionRunId,
        string                        name,
        DateTime                      createdUtc,
        IResistivityGridSetPort       gridSetPort,
        IMeanResistivityMapsProgressDialogPort meanResistivityMapsProgressDialogPort,
        IEventSystem                  eventSystem,
        IMessageDialog                dialogs,
        IFilePickerService            filePicker,
        IResistivityMapOpacityPort    opacityService,
        Action<GridSetNodeViewModel>  onSelected,
        Action<GridSetNodeViewModel>  onUnselected,
        Action<long>                  onDeleted,
        ILogger<GridSetNodeViewModel> logger)
    {
        Id            = id;
        InversionRunId = inversionRunId;
        Name          = name;
        CreatedUtc    = createdUtc;
        _gridSetPort  = gridSetPort;
        _meanResistivityMapsProgressDialogPort = meanResistivityMapsProgressDialogPort;
        _eventSystem  = eventSystem;
        _dialogs      = dialogs;
        _filePicker   = filePicker;
        _opacityService  = opacityService;
        _onSelected   = onSelected;
        _onUnselected = onUnselected;
        _onDeleted    = onDeleted;
        _logger       = logger;

        // The subscription is keyed by this instance, which Dispose uses to unsubscribe; the
        // handler receives events for every grid set and filters by Id.
        _eventSystem.Subscribe<MeanResistivityMapsProgressEvent>(
            this,
            OnMeanResistivityMapsProgressUpdated);

        // The tooltip depends on the port's DisplayUnit, so it is re-announced whenever the unit
        // changes.
        _gridSetPort.DisplayUnitChanged += OnDisplayUnitChanged;
    }

    public string ShowOnMapToolTip => IsConductivity
        ? Resources.ProjectExplorer_ShowConductivityGrid
        : Resources.ProjectExplorer_ShowResistivityGrid;

    /// <summary>
    /// Read from the port on every access, so it can change between calls.
    /// </summary>
    private bool IsConductivity =>
        _gridSetPort.DisplayUnit == ModelUnit.Conductivity;

    private void OnDisplayUnitChanged()
    {
        OnPropertyChanged(nameof(ShowOnMapToolTip));
    }

    /// <summary>Resets checkbox + map overlay without a full reload.</summary>
    internal void Uncheck()
    {
        // Suppression keeps OnShowOnMapChanged from calling ClearDisplay a second time and from
        // invoking _onUnselected; the finally block resets the flag even if ClearDisplay throws.
        _suppressShowOnMapChange = true;
        try
        {
            ShowOnMap = false;
            _gridSetPort.ClearDisplay(Id);
        }
        finally { _suppressShowOnMapChange = false; }
    }

    // ── Commands ────────────────────────────────────────────────────────

    [RelayCommand]
    private void ToggleShowOnMap()
    {
        // The flip goes through OnShowOnMapChanged, which starts the load or clears the display.
        ShowOnMap = !ShowOnMap;
    }

    [RelayCommand]
    private async Task ShowResistivityMapsProgressDialog()
    {
        // IsBusy is true during both loads and exports, so this command also passes the check
        // while an export runs.
        if (!CanShowResistivityMapsProgressDialog)
        {
            return;
        }

        await _meanResistivityMapsProgressDialogPort.ShowProgressDialogAsync(InversionRunId, Id);
    }

    [RelayCommand]
    private Task ExportPngGisLayersAsync()
    {
        return ExportGisLayersAsync(GeoExportFormat.PngWithWorldFile);
    }

    [RelayCommand]
    private Task ExportGeoTiffLayersAsync()
    {
        return ExportGisLayersAsync(GeoExportFormat.GeoTiff);
    }

    private async Task ExportGisLayersAsync(GeoExportFormat format)
    {
        var exportsGeoTiff = format == GeoExportFormat.GeoTiff;
        // Read once, so the suffix, title and result message agree even if the unit changes during
        // the awaits below.
        var isConductivity = IsConductivity;
        var suffix = isConductivity ? ConductivityExportFileSuffix : ResistivityExportFileSuffix;
        var title = exportsGeoTiff
            ? isConductivity
                ? Resources.ProjectExplorer_ExportConductivityMapsGeoTiffTitle
                : Resources.ProjectExplorer_ExportResistivityMapsGeoTiffTitle
            : isConductivity
                ? Resources.ProjectExplorer_ExportConductivityMapsGisTitle
                : Resources.ProjectExplorer_ExportResistivityMapsGisTitle;
        // The offered name is Name passed through FileNameSanitizer.Sanitize with "Export" as its
        // second argument, then the suffix and extension, for example
        // "<sanitized>_mean_conductivity.tif" for a conductivity GeoTIFF.
        var filePath = await _filePicker.SaveFileAsync(new FileSaveOptions
        {
            Title            = title,
            DefaultFileName  = $"{FileNameSanitizer.Sanitize(Name, "Export")}{suffix}.{(exportsGeoTiff ? "tif" : "png")}",
            DefaultExtension = exportsGeoTiff ? "tif" : "png",
            Patterns         = exportsGeoTiff
                ? ["*.tif", "*.tiff"]
                : ["*.png"],
            OverwritePrompt  = true
        });

        // A null or blank path ends the export before any busy state is set.
        if (string.IsNullOrWhiteSpace(filePath))
            return;

        var exportStatusText = exportsGeoTiff
            ? Resources.ProjectExplorer_ExportingGeoTiffLayers
            : Resources.ProjectExplorer_ExportingGisLayers;

        IsBusy = true;
        LoadStatusText = exportStatusText;
        try
        {
            var result = exportsGeoTiff
                ? await _gridSetPort.ExportToGeoTiffAsync(InversionRunId, Id, filePath)
                : await _gridSetPort.ExportToGisAsync(InversionRunId, Id, filePath);
            // The success message shows the directory of the first returned file; with no files it
            // shows an empty directory.
            var exportedFilePath = result.Files.FirstOrDefault();
            var exportDirectory = exportedFilePath is null
                ? string.Empty
                : Path.GetDirectoryName(exportedFilePath) ?? string.Empty;
            var fileKind = exportsGeoTiff
                ? isConductivity
                    ? Resources.ProjectExplorer_ExportedConductivityGeoTiffFormat
                    : Resources.ProjectExplorer_ExportedResistivityGeoTiffFormat
                : isConductivity
                    ? Resources.ProjectExplorer_ExportedConductivityGisFormat
                    : Resources.ProjectExplorer_ExportedResistivityGisFormat;
            await _dialogs.ShowAsync(
                Resources.Dialog_SuccessTitle,
                string.Format(fileKind, result.LayerCount, exportDirectory));
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to export grid set {GridSetId} of inversion run {InversionRunId} as {ExportFormat}",
                Id,
                InversionRunId,
                format);
            await _dialogs.ShowAsync(Resources.Dialog_ErrorTitle, Resources.ProjectExplorer_ExportGisLayersFailed);
        }
        finally
        {
            // The status is always cleared here, so an export never leaves a failure message
            // behind the way a load can.
            ClearLoadStatus();
            IsBusy = false;
        }
    }

    // ── Private helpers ──────────────────────────────────────────────────

    partial void OnShowOnMapChanged(bool value)
    {
        if (_suppressShowOnMapChange) return;
        if (value)
        {
            // The owner is told before the load starts. The load's task is discarded, so this
            // handler does not wait for it.
            _onSelected(this);
            _ = LoadAndDisplayAsync();
        }
        else
        {
            // The overlay is removed before the owner is told of the unselection.
            _gridSetPort.ClearDisplay(Id);
            _onUnselected(this);
        }
    }

    private async Task LoadAndDisplayAsync()
    {
        // Resetting the state keeps an earlier load's Failed or Cancelled result from deciding how
        // this load ends.
        _lastLoadOperationState = null;
        IsBusy = true;
        LoadStatusText = Resources.MeanRes_LoadingSavedGrid;
        LoadProgressValue = 0;
        IsLoadProgressIndeterminate = true;
        LoadCurrentLayer = 0;
        LoadTotalLayers = 0;
        try
        {
            // Progress events can arrive during this await and update the same fields through
            // OnMeanResistivityMapsProgressUpdated.
            await _gridSetPort.LoadAndDisplayAsync(InversionRunId, Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to load grid set {GridSetId} of inversion run {InversionRunId}",
                Id,
                InversionRunId);

            // Recording Failed makes the finally block keep the message set on the next line.
            _lastLoadOperationState = ProcessState.Failed;
            SetLoadFailure(string.IsNullOrWhiteSpace(ex.Message)
                ? Resources.MeanRes_FailedToCreateMaps
                : ex.Message);
            // The owner is told directly, and ShowOnMap is reset under suppression so the change
            // handler does not clear the display or invoke _onUnselected a second time.
            _onUnselected(this);
            _suppressShowOnMapChange = true;
            ShowOnMap = false;
            _suppressShowOnMapChange = false;
            throw;
        }
        finally
        {
            // Keep a Failed or Cancelled status, set by progress events or by the catch block
            // above, so the user can still read it after the load ends. Clear the status only when
            // no such state was recorded or the last one was Finished.
            if (_lastLoadOperationState is null or ProcessState.Finished)
                ClearLoadStatus();

            // Runs on every exit, so a Running event that set IsBusy cannot leave the node busy
            // after the load ends.
            IsBusy = false;
        }
    }

    private void OnMeanResistivityMapsProgressUpdated(object? sender, MeanResistivityMapsProgressEvent e)
    {
        // Only events whose GridSetId matches this node's Id are handled.
        if (e.GridSetId != Id)
            return;

        // Stored for every matching event, so the last event received decides whether the load's
        // finally block clears the status.
        _lastLoadOperationState = e.State;

        switch (e.State)
        {
            case ProcessState.Running:
                IsBusy = true;
                LoadStatusText = string.IsNullOrWhiteSpace(e.StatusText)
                    ? Resources.MeanRes_LoadingSavedGrid
                    : e.StatusText;
                LoadProgressValue = e.ProgressPercentage;
                IsLoadProgressIndeterminate = e.IsIndeterminate;
                LoadCurrentLayer = e.CurrentLayer;
                LoadTotalLayers = e.TotalLayers;
                break;

            case ProcessState.Finished:
                // The load's finally block may clear the status again afterward, which changes
                // nothing.
                ClearLoadStatus();
                IsBusy = false;
                break;

            case ProcessState.Failed:
                // Failed and Cancelled keep their text through SetLoadFailure, which also sets
                // IsBusy to false. A blank event text falls back to a resource string.
                SetLoadFailure(string.IsNullOrWhiteSpace(e.StatusText)
                    ? Resources.MeanRes_FailedToCreateMaps
                    : e.StatusText);
                break;

            case ProcessState.Cancelled:
                SetLoadFailure(string.IsNullOrWhiteSpace(e.StatusText)
                    ? Resources.Lupus_StatusCanceled
                    : e.StatusText);
                break;
        }
    }

    /// <summary>
    /// Detaches both subscriptions made in the constructor.
    /// </summary>
    public void Dispose()
    {
        _eventSystem.Unsubscribe<MeanResistivityMapsProgressEvent>(this);
        _gridSetPort.DisplayUnitChanged -= OnDisplayUnitChanged;
    }

    private void ClearLoadStatus()
    {
        LoadStatusText = string.Empty;
        LoadProgressValue = 0;
        IsLoadProgressIndeterminate = true;
        LoadCurrentLayer = 0;
        LoadTotalLayers = 0;
    }

    /// <summary>
    /// Resets the progress fields like ClearLoadStatus, but keeps the given text and also sets
    /// IsBusy to false.
    /// </summary>
    private void SetLoadFailure(string statusText)
    {
        IsBusy = false;
        LoadStatusText = statusText;
        LoadProgressValue = 0;
        IsLoadProgressIndeterminate = true;
        LoadCurrentLayer = 0;
        LoadTotalLayers = 0;
    }

    /// <summary>
    /// The computed properties that depend on IsBusy need manual notification.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(HasLoadStatus));
        OnPropertyChanged(nameof(HasLoadLayerProgress));
        OnPropertyChanged(nameof(CanShowResistivityMapsProgressDialog));
    }

    partial void OnLoadStatusTextChanged(string value) => OnPropertyChanged(nameof(HasLoadStatus));

    /// <summary>
    /// Both the layer flag and the formatted layer text depend on this value and on
    /// LoadTotalLayers.
    /// </summary>
    partial void OnLoadCurrentLayerChanged(int value)
    {
        OnPropertyChanged(nameof(HasLoadLayerProgress));
        OnPropertyChanged(nameof(LoadLayerProgressText));
    }

    partial void OnLoadTotalLayersChanged(int value)
    {
        OnPropertyChanged(nameof(HasLoadLayerProgress));
        OnPropertyChanged(nameof(LoadLayerProgressText));
    }

    [RelayCommand]
    private async Task DeleteGridSetAsync()
    {
        // Declining the confirmation leaves everything unchanged.
        if (!await _dialogs.ShowConfirmAsync("Delete Grid", $"Delete '{Name}'?", "Delete", "Cancel"))
            return;
        // Cleanup runs only when DeleteAsync returns true. Uncheck clears the overlay without
        // callbacks, then the owner gets _onUnselected and finally _onDeleted with this node's Id.
        if (await _gridSetPort.DeleteAsync(Id))
        {
            Uncheck();
            _onUnselected(this);
            _onDeleted(Id);
        }
    }
}
