/*
 * Backs one project row in the projects map list. It copies the project's id, name, creation time
 * and checked state, and exposes commands that either open per-project dialogs or raise events on
 * the shared event system. It also holds the row's map styling: twelve styling properties (color,
 * symbol and size for the primary, station, raw off-line and highlight point sets), each of which
 * funnels through RaiseMapCustomizationChanged. That method raises a
 * CustomizationOptionsChangedEvent for the map and, unless _suppressPersistence is set, saves
 * through the customization port. GPS visibility and display mode are pushed to
 * IProjectsMapVisibility, and a zoom asked for before the GPS layer has loaded is held in a flag
 * until OnGpsLoadStateChanged sees the Loaded state. A project with no stored id gets Id -1, and
 * saving, customization events, SetVisibility calls and zoom queuing all return early for it.
 */
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TEMImage.Features.Projects.Domain.Entities;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;
using TEMImage.Features.Projects.Domain.ValueObjects;
using TEMImage.Features.Projects.Presentation.Dialogs;
using TEMImage.Lang;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Events.Events.LineIntervals;
using TEMImage.Shared.Events.Events.Projects;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Settings;
using AppResources = TEMImage.Lang.Resources;
using CustomizationSymbolType = TEMImage.Shared.Events.Events.Projects.CustomizationOptionsChangedEvent.SymbolType;

namespace TEMImage.Features.Projects.Presentation.ViewModels
{
    /// <summary>
    /// ViewModel for a single project item in the projects map list.
    /// Represents a project with checkbox, color customization, and name.
    /// </summary>
    public partial class ProjectItemViewModel : ProjectItemViewModelBase
    {
        #region Private Fields

        private readonly IOpenInversionDialogUseCase _inversionDialog;
        private readonly IFileImportDialogPort _fileImportDialog;
        private readonly IMessageDialog _dialogs;
        private readonly IEventSystem _eventSystem;
        /// <summary>
        /// May be null; every use goes through ?., so with no port, saving is skipped and
        /// PersistCurrentMapCustomizationAsync returns a completed task.
        /// </summary>
        private readonly IProjectMapCustomizationPort _mapCustomizationPort;
        private readonly TEMImage.Features.Projects.Presentation.Dialogs.IMapPointsEditorDialog _mapPointsEditorDialog;
        private readonly IExportDialog _exportDialog;
        private readonly ISingleSoundingDialog _singleSoundingDialog;
        private readonly IReprocessDialogPort _reprocessDialog;
        private readonly IDigitalElevationModelDialogPort _digitalElevationModelDialog;
        private readonly IProjectsMapVisibility _mapVisibility;
        private readonly ILineSearchRadiusDialogPort _lineSearchRadiusDialog;
        private readonly ISettingReader<LineToolsSettings> _lineToolsSettings;
        private readonly ILogger<ProjectItemViewModel> _logger;
        /// <summary>
        /// While true, styling changes still raise the map event so the map redraws, but nothing is
        /// saved. It is set during the editor preview and while applying stored values.
        /// </summary>
        private bool _suppressPersistence;
        /// <summary>
        /// Set by QueueZoomAfterGpsLoad and consumed once by OnGpsLoadStateChanged when the GPS
        /// layer reaches Loaded.
        /// </summary>
        private bool _pendingZoomAfterGpsLoad;

        #endregion

        #region Line Tool Availability Properties

        /// <summary>
        /// These three flags are written only by ApplyLineToolAvailability, so they stay false
        /// until it is called.
        /// </summary>
        [ObservableProperty] private bool _canAutoDivideLines;
        [ObservableProperty] private bool _canDrawLineManually;
        [ObservableProperty] private bool _hasAnyLineTools;

        #endregion

        /// <summary>Set on a row added ahead of its project being stored; null for a stored project.</summary>
        public long? ProjectAdditionRequestId { get; init; }

        #region Line Tool Properties

        /// <summary>
        /// A row built from this class always stands for a real project, never a loading
        /// placeholder.
        /// </summary>
        public override bool IsLoadingPlaceholder => false;

        public void ApplyLineToolAvailability(LineToolAvailability availability)
        {
            // A null availability throws here, before any flag changes, so the three flags are
            // never left half updated.
            ArgumentNullException.ThrowIfNull(availability);

            CanAutoDivideLines = availability.CanAutoDivide;
            CanDrawLineManually = availability.CanManualDraw;
            HasAnyLineTools = availability.HasAny;
        }

        #endregion

        #region Map Visibility Properties

        /// <summary>
        /// Setting this through the property runs OnShowGpsOnMapChanged, which syncs IsChecked and
        /// calls SetVisibility. ApplyPersistedGpsVisibility writes it without that handler.
        /// </summary>
        [ObservableProperty]
        private bool _showGpsOnMap = false;

        #endregion

        #region Map Placement Customization Properties

        /// <summary>
        /// The constructor writes all four color backing fields from appearance settings, so these
        /// literal initial colors are always replaced.
        /// </summary>
        [ObservableProperty]
        private Color _mapColor = Color.Parse("#6B7280");

        [ObservableProperty]
        private Color _stationMapColor = Color.Parse("#FFA500");

        /// <summary>
        /// Symbol types start at the enum's default value until ApplyPersistedCustomization or the
        /// editor sets them.
        /// </summary>
        [ObservableProperty]
        private CustomizationSymbolType _stationMapShape;

        /// <summary>
        /// The 6.0 starting sizes match the fallback that NormalizeSize uses for NaN, infinite or
        /// non-positive sizes.
        /// </summary>
        [ObservableProperty]
        private double _stationMapSize = 6.0;

        [ObservableProperty]
        private Color _rawOffLineMapColor = Color.Parse("#6B7280");

        [ObservableProperty]
        private CustomizationSymbolType _rawOffLineMapShape;

        [ObservableProperty]
        private double _rawOffLineMapSize = 6.0;

        [ObservableProperty]
        private Color _highlightMapColor = Color.Parse("#6B7280");

        [ObservableProperty]
        private CustomizationSymbolType _highlightMapShape;

        [ObservableProperty]
        private double _highlightMapSize = 6.0;

        [ObservableProperty]
        private CustomizationSymbolType _mapShape;

        [ObservableProperty]
        private double _mapSize = 6.0;

        /// <summary>
        /// The GPS coordinate source used when this project is shown on the map.
        /// Defaults to <see cref="CoordinateSource.StationStackCoordinates"/>, showing which
        /// stations we actually took data at.
        /// </summary>
        [ObservableProperty]
        private CoordinateSource _gpsDisplayMode = CoordinateSource.StationStackCoordinates;

        /// <summary>
        /// Returns <c>true</c> when the project is displayed using its raw GPS coordinates.
        /// </summary>
        public bool IsRawGpsMode => GpsDisplayMode == CoordinateSource.RawStackCoordinates;

        /// <summary>Available symbol types for map display.</summary>
        public override IReadOnlyList<CustomizationSymbolType> ShapeOptions { get; }

        #endregion

        #region Constructor

        public ProjectItemViewModel(
            Project project,
            IOpenInversionDialogUseCase inversionDialog,
            IMessageDialog dialogs,
            IEventSystem eventSystem,
            IProjectMapCustomizationPort? mapCustomizationPort,
            IMapPointsEditorDialog mapPointsEditorDialog,
            IExportDialog exportDialog,
            IFileImportDialogPort fileImportDialog,
            ISingleSoundingDialog singleSoundingDialog,
            IReprocessDialogPort reprocessDialog,
            IDigitalElevationModelDialogPort digitalElevationModelDialog,
            IProjectsMapVisibility mapVisibility,
            ILineSearchRadiusDialogPort lineSearchRadiusDialog,
            ISettingReader<LineToolsSettings> lineToolsSettings,
            ILogger<ProjectItemViewModel> logger,
            ISettingReader<AppearanceSettings>? appearanceSettings = null)
        {
            // A project not yet stored has no id, so -1 is used. Every Id <= 0 guard below relies
            // on this.
            Id = project.Id ?? -1;
            Name = project.Name;
            CreatedAt = project.CreatedAt;
            IsChecked = project.IsChecked;
            _inversionDialog = inversionDialog;
            _dialogs = dialogs;
            _eventSystem = eventSystem;
            _mapCustomizationPort = mapCustomizationPort;
            _mapPointsEditorDialog = mapPointsEditorDialog;
            _exportDialog = exportDialog;
            _fileImportDialog = fileImportDialog;
            _singleSoundingDialog = singleSoundingDialog;
            _reprocessDialog = reprocessDialog;
            _digitalElevationModelDialog = digitalElevationModelDialog;
            _mapVisibility = mapVisibility;
            _lineSearchRadiusDialog = lineSearchRadiusDialog;
            _lineToolsSettings = lineToolsSettings;
            _logger = logger;
            // With no settings reader supplied, a new AppearanceSettings provides the default
            // marker colors.
            AppearanceSettings defaults = appearanceSettings?.Value ?? new AppearanceSettings();
            MarkerAndLineDefaultsSettings markerDefaults = defaults.Defaults;
            // Writing the backing fields rather than the properties keeps the generated change
            // handlers from running, so construction raises no customization event and starts no
            // save.
            _mapColor = markerDefaults.RawGpsPointColor;
            _stationMapColor = markerDefaults.StationGpsPointColor;
            _rawOffLineMapColor = markerDefaults.RawGpsNonProductionPointColor;
            _highlightMapColor = markerDefaults.HighlightedLineColor;
            // The handler receives division status for all projects and filters by id itself.
            _eventSystem.Subscribe<ProjectLineDivisionStatusEvent>(this, OnLineDivisionStatus);
            // Lists every value of the symbol enum, in declaration order, for the shape pickers.
            ShapeOptions = Enum.GetValues<CustomizationSymbolType>();
            // Built by hand rather than generated, so it accepts an object parameter and only
            // raises RenameRequested with this row.
            RenameProjectCommand = new RelayCommand<object?>(_ => RenameRequested?.Invoke(this));
        }

        [RelayCommand]
        private async Task EditMapPointsAsync(Control host)
        {
            // Without a hosting Window the editor has no owner, so the command returns without
            // doing anything.
            if (TopLevel.GetTopLevel(host) is not Window owner)
            {
                return;
            }

            // All twelve values are snapshotted so that a cancelled edit can put back every value
            // the live preview changed.
            Color originalColor = MapColor;
            Color originalStationColor = StationMapColor;
            CustomizationSymbolType originalStationShape = StationMapShape;
            double originalStationSize = StationMapSize;
            Color originalRawOffLineColor = RawOffLineMapColor;
            CustomizationSymbolType originalRawOffLineShape = RawOffLineMapShape;
            double originalRawOffLineSize = RawOffLineMapSize;
            Color originalHighlightColor = HighlightMapColor;
            CustomizationSymbolType originalHighlightShape = HighlightMapShape;
            double originalHighlightSize = HighlightMapSize;
            CustomizationSymbolType originalShape = MapShape;
            double originalSize = MapSize;
            // Preview changes go through the property setters, so each one raises a map event for
            // live redraw. This flag keeps them from being saved one by one.
            _suppressPersistence = true;
            MapPointsEditorRequest request = new(
                AppResources.MapPointsEditor_Title,
                MapColor,
                (int)MapShape,
                MapSize,
                true,
                true,
                true,
                null,
                true,
                StationMapColor,
                (int)StationMapShape,
                StationMapSize,
                RawOffLineMapColor,
                (int)RawOffLineMapShape,
                RawOffLineMapSize,
                HighlightMapColor,
                (int)HighlightMapShape,
                HighlightMapSize);

            // The preview callback runs on each edit in the dialog. Any secondary value left null
            // falls back to the primary one; for example, a null StationSize with Size 8 makes
            // StationMapSize 8.
            MapPointsEditorResult? result = await _mapPointsEditorDialog.ShowAsync(owner, request, preview =>
            {
                MapColor = preview.Color;
                StationMapColor = preview.StationColor ?? preview.Color;
                MapShape = (CustomizationSymbolType)preview.SymbolType;
                MapSize = preview.Size;
                StationMapShape = (CustomizationSymbolType)(preview.StationSymbolType ?? preview.SymbolType);
                StationMapSize = preview.StationSize ?? preview.Size;
                RawOffLineMapColor = preview.RawOffLineColor ?? preview.Color;
                RawOffLineMapShape = (CustomizationSymbolType)(preview.RawOffLineSymbolType ?? preview.SymbolType);
                RawOffLineMapSize = preview.RawOffLineSize ?? preview.Size;
                HighlightMapColor = preview.HighlightColor ?? preview.Color;
                HighlightMapShape = (CustomizationSymbolType)(preview.HighlightSymbolType ?? preview.SymbolType);
                HighlightMapSize = preview.HighlightSize ?? preview.Size;
            });

            // A null result means the dialog was cancelled. The restores below still raise map
            // events while saving is suppressed, so the map reverts without a save.
            if (result is null)
            {
                MapColor = originalColor;
                StationMapColor = originalStationColor;
                StationMapShape = originalStationShape;
                StationMapSize = originalStationSize;
                RawOffLineMapColor = originalRawOffLineColor;
                RawOffLineMapShape = originalRawOffLineShape;
                RawOffLineMapSize = originalRawOffLineSize;
                HighlightMapColor = originalHighlightColor;
                HighlightMapShape = originalHighlightShape;
                HighlightMapSize = originalHighlightSize;
                MapShape = originalShape;
                MapSize = originalSize;
                _suppressPersistence = false;
                return;
            }

            // Once accepted, the flag is cleared first, then the final state is saved in a single
            // call.
            _suppressPersistence = false;
            await PersistCurrentMapCustomizationAsync();
        }

        [RelayCommand]
        private Task ManualPositionEditingAsync()
            => _singleSoundingDialog.ShowForProjectAsync(Id);

        [RelayCommand]
        private async Task ExportDataAsync()
        {
            await _exportDialog.ShowDataExportDialog(Id);
        }

        [RelayCommand]
        private async Task ImportToProjectAsync()
        {
            await _fileImportDialog.ShowAsync(Id);
        }

        [RelayCommand]
        private async Task ReprocessProjectAsync()
        {
            await _reprocessDialog.ShowAsync(Id);
        }

        [RelayCommand]
        private async Task ApplyDigitalElevationModelAsync()
        {
            await _digitalElevationModelDialog.ShowAsync(Id);
        }

        /// <summary>
        /// Saves all twelve styling values at once. The editor uses this after a confirmed edit,
        /// because every preview change was made with saving suppressed.
        /// </summary>
        private Task PersistCurrentMapCustomizationAsync()
        {
            // An unstored project has nothing to attach the customization to.
            if (Id <= 0)
            {
                return Task.CompletedTask;
            }

            // Same packing as ToArgb: a fully transparent color is stored as 0, and any other
            // color as A,R,G,B bytes from high to low.
            int primary = MapColor.A == 0 ? 0 : (MapColor.A << 24) | (MapColor.R << 16) | (MapColor.G << 8) | MapColor.B;
            double primarySize = double.IsNaN(MapSize) || double.IsInfinity(MapSize) || MapSize <= 0 ? 6.0 : MapSize;
            return _mapCustomizationPort?.SaveProjectMapCustomizationAsync(
                Id,
                primary,
                (int)MapShape,
                primarySize,
                ToArgb(StationMapColor),
                (int)StationMapShape,
                NormalizeSize(StationMapSize),
                ToArgb(RawOffLineMapColor),
                (int)RawOffLineMapShape,
                NormalizeSize(RawOffLineMapSize),
                ToArgb(HighlightMapColor),
                (int)HighlightMapShape,
                NormalizeSize(HighlightMapSize)) ?? Task.CompletedTask;
        }

        /// <summary>
        /// Applies GPS visibility state loaded from storage without triggering map redraw/log spam.
        /// </summary>
        internal void ApplyPersistedGpsVisibility(bool isVisible)
        {
            // SetProperty updates the field and raises PropertyChanged, but it does not run
            // OnShowGpsOnMapChanged, so IsChecked and the map visibility service are left alone.
            SetProperty(ref _showGpsOnMap, isVisible, nameof(ShowGpsOnMap));
        }

        /// <summary>
        /// Loads stored styling into the row. Nullable secondary values fall back to the primary
        /// symbol and size, and a null color keeps the current color.
        /// </summary>
        public void ApplyPersistedCustomization(
            int primaryColorArgb,
            CustomizationSymbolType symbol,
            double size,
            int? stationColorArgb,
            CustomizationSymbolType? stationSymbol,
            double? stationSize,
            int? rawOffLineColorArgb,
            CustomizationSymbolType? rawOffLineSymbol,
            double? rawOffLineSize,
            int? highlightColorArgb = null,
            CustomizationSymbolType? highlightSymbol = null,
            double? highlightSize = null)
        {
            // Each setter below raises a map event but must not write the values it just read back
            // to storage. The finally block clears the flag even if a step throws.
            _suppressPersistence = true;
            try
            {
                // A stored primary of 0 is what ToArgb gives for a transparent color. It is taken
                // as "nothing stored" and leaves the current MapColor.
                if (primaryColorArgb != 0)
                {
                    MapColor = Color.FromArgb(
                        (byte)((primaryColorArgb >> 24) & 0xFF),
                        (byte)((primaryColorArgb >> 16) & 0xFF),
                        (byte)((primaryColorArgb >> 8) & 0xFF),
                        (byte)(primaryColorArgb & 0xFF));
                }

                MapShape = symbol;
                MapSize = size;

                if (stationColorArgb.HasValue)
                {
                    StationMapColor = FromArgb(stationColorArgb.Value);
                }

                StationMapShape = stationSymbol ?? symbol;
                StationMapSize = stationSize ?? size;

                if (rawOffLineColorArgb.HasValue)
                {
                    RawOffLineMapColor = FromArgb(rawOffLineColorArgb.Value);
                }

                RawOffLineMapShape = rawOffLineSymbol ?? symbol;
                RawOffLineMapSize = rawOffLineSize ?? size;
                if (highlightColorArgb.HasValue)
                {
                    HighlightMapColor = FromArgb(highlightColorArgb.Value);
                }

                HighlightMapShape = highlightSymbol ?? symbol;
                HighlightMapSize = highlightSize ?? size;

                // Setters only run their handlers when a value actually changes, so this explicit
                // call makes sure one event with the full state goes out even if every stored
                // value matched the current one.
                RaiseMapCustomizationChanged();
            }
            finally
            {
                _suppressPersistence = false;
            }
        }

        /// <summary>
        /// Called from every styling change handler. It raises the map event every time, and saves
        /// only when persistence is not suppressed.
        /// </summary>
        private void RaiseMapCustomizationChanged()
        {
            // Unstored projects neither notify the map nor save.
            if (Id <= 0)
            {
                return;
            }

            int primaryColorArgb = MapColor.A == 0
                ? 0
                : (MapColor.A << 24) | (MapColor.R << 16) | (MapColor.G << 8) | MapColor.B;
            // Only the primary size is normalized for the event. The secondary sizes go out as
            // they are, and are normalized only in the save call below.
            double primarySize = double.IsNaN(MapSize) || double.IsInfinity(MapSize) || MapSize <= 0
                ? 6.0
                : MapSize;
            int customColorArgb = ToArgb(StationMapColor);

            _eventSystem.Raise(new CustomizationOptionsChangedEvent(Id, primaryColorArgb, customColorArgb, primarySize, MapShape,
                CustomizationTargetType.Project,
                StationMapSize,
                StationMapShape,
                ToArgb(RawOffLineMapColor),
                RawOffLineMapSize,
                RawOffLineMapShape,
                ToArgb(HighlightMapColor),
                HighlightMapSize,
                HighlightMapShape));

            if (!_suppressPersistence)
            {
                // The save is started and not awaited, so a property setter never waits on
                // storage.
                _ = _mapCustomizationPort?.SaveProjectMapCustomizationAsync(
                    Id,
                    primaryColorArgb,
                    (int)MapShape,
                    primarySize,
                    ToArgb(StationMapColor),
                    (int)StationMapShape,
                    NormalizeSize(StationMapSize),
                    ToArgb(RawOffLineMapColor),
                    (int)RawOffLineMapShape,
                    NormalizeSize(RawOffLineMapSize),
                    ToArgb(HighlightMapColor),
                    (int)HighlightMapShape,
                    NormalizeSize(HighlightMapSize));
            }
        }

        /// <summary>
        /// Example: opaque orange A=255,R=255,G=165,B=0 packs to 0xFFFFA500, which is -23296 as a
        /// signed int. Any color with alpha 0 packs to 0, whatever its RGB.
        /// </summary>
        private static int ToArgb(Color color)
            => color.A == 0
                ? 0
                : (color.A << 24) | (color.R << 16) | (color.G << 8) | color.B;

        /// <summary>
        /// Inverse of ToArgb: takes each byte by shifting and masking, so -23296 gives back
        /// A=255,R=255,G=165,B=0.
        /// </summary>
        private static Color FromArgb(int argb)
            => Color.FromArgb(
                (byte)((argb >> 24) & 0xFF),
                (byte)((argb >> 16) & 0xFF),
                (byte)((argb >> 8) & 0xFF),
                (byte)(argb & 0xFF));

        private static double NormalizeSize(double size)
            => double.IsNaN(size) || double.IsInfinity(size) || size <= 0 ? 6.0 : size;

        /// <summary>
        /// Called when this project's GPS layer load state changes.
        /// Notifies UI bindings so the spinner can disappear, and runs any zoom
        /// the user queued while the GPS coordinates were still in flight.
        /// </summary>
        internal void OnGpsLoadStateChanged()
        {
            // IsLoadingGps is computed from the visibility service and raises no notification of
            // its own, so bindings are refreshed here.
            OnPropertyChanged(nameof(IsLoadingGps));

            // The flag is cleared before raising, so repeated load-state notifications cannot zoom
            // twice. The zoom always uses station coordinates.
            if (_pendingZoomAfterGpsLoad && _mapVisibility.GetGpsLoadState(Id) == MapProjectGpsLoadState.Loaded)
            {
                _pendingZoomAfterGpsLoad = false;
                _eventSystem.Raise(new ProjectGpsZoomRequestedEvent(Id, Name, CoordinateSource.StationStackCoordinates));
            }
        }

        /// <summary>
        /// Called by the "Zoom to Project" command when the project is added while GPS coordinates are still
        /// being fetched. The view-model defers the zoom until the load-state change event arrives.
        /// </summary>
        internal void QueueZoomAfterGpsLoad()
        {
            // Unstored projects have no GPS layer to wait for, so nothing is queued.
            if (Id <= 0)
            {
                return;
            }

            _pendingZoomAfterGpsLoad = true;
        }

        #endregion

        #region Property Change Handlers

        /// <summary>
        /// Every styling property change below goes through the same handler, so each edit raises
        /// one map event and, unless suppressed, one save.
        /// </summary>
        partial void OnMapColorChanged(Color value) => RaiseMapCustomizationChanged();

        partial void OnStationMapColorChanged(Color value) => RaiseMapCustomizationChanged();

        partial void OnStationMapShapeChanged(CustomizationSymbolType value) => RaiseMapCustomizationChanged();

        partial void OnStationMapSizeChanged(double value) => RaiseMapCustomizationChanged();

        partial void OnRawOffLineMapColorChanged(Color value) => RaiseMapCustomizationChanged();

        partial void OnRawOffLineMapShapeChanged(CustomizationSymbolType value) => RaiseMapCustomizationChanged();

        partial void OnRawOffLineMapSizeChanged(double value) => RaiseMapCustomizationChanged();

        partial void OnHighlightMapColorChanged(Color value) => RaiseMapCustomizationChanged();

        partial void OnHighlightMapShapeChanged(CustomizationSymbolType value) => RaiseMapCustomizationChanged();

        partial void OnHighlightMapSizeChanged(double value) => RaiseMapCustomizationChanged();

        partial void OnMapShapeChanged(CustomizationSymbolType value) => RaiseMapCustomizationChanged();

        partial void OnMapSizeChanged(double value) => RaiseMapCustomizationChanged();

        partial void OnShowGpsOnMapChanged(bool value)
        {
            // Rows without a stored id update the flag but do not touch the checkbox or the map.
            if (Id <= 0)
            {
                return;
            }

            // Keeps the row's checkbox matching GPS visibility. The guard skips setting an
            // unchanged value.
            if (IsChecked != value)
            {
                IsChecked = value;
            }

            // The current display mode goes along with the visibility, so a mode chosen while
            // hidden takes effect when the layer is shown.
            _mapVisibility.SetVisibility(Id, Name, GpsDisplayMode, value);
        }

        partial void OnGpsDisplayModeChanged(CoordinateSource value)
        {
            // While hidden, the mode is only stored here and is passed on later by SetVisibility.
            if (ShowGpsOnMap)
            {
                _mapVisibility.SetDisplayMode(Id, value);
            }
        }

        #endregion

        #region Commands

        public event Action<ProjectItemViewModel>? RemoveRequested;
        public event Action<ProjectItemViewModel>? RenameRequested;
        public IRelayCommand<object?> RenameProjectCommand { get; }

        [RelayCommand] 
        private void RemoveProject() => RemoveRequested?.Invoke(this);

        /// <summary>
        /// True only while the service reports Pending for this project's GPS layer.
        /// </summary>
        public bool IsLoadingGps => _mapVisibility.GetGpsLoadState(Id) == MapProjectGpsLoadState.Pending;

        [RelayCommand]
        public void ShowRawGps()
        {
            // The mode is set before visibility. If the layer was hidden, SetVisibility then gets
            // the new mode; if it was already shown, SetDisplayMode handles the switch and the
            // unchanged ShowGpsOnMap runs no handler.
            GpsDisplayMode = CoordinateSource.RawStackCoordinates;
            ShowGpsOnMap = true;
        }

        [RelayCommand]
        public void ShowStationGps()
        {
            GpsDisplayMode = CoordinateSource.StationStackCoordinates;
            ShowGpsOnMap = true;
        }

        [RelayCommand]
        public void ToggleGpsDisplayMode()
        {
            // Any mode other than raw switches to raw; raw switches to station.
            GpsDisplayMode = GpsDisplayMode == CoordinateSource.RawStackCoordinates
                ? CoordinateSource.StationStackCoordinates
                : CoordinateSource.RawStackCoordinates;
            ShowGpsOnMap = true;
        }

        [RelayCommand]
        public void ZoomToProject()
        {
            // Unstored projects have no GPS to zoom to.
            if (Id <= 0 || _eventSystem == null) return;

            if (!ShowGpsOnMap)
            {
                // The zoom is queued before the layer is shown, so the flag is already set when
                // showing it starts the GPS load and its later state change arrives.
                QueueZoomAfterGpsLoad();
                ShowGpsOnMap = true;
                return;
            }

            // The layer is visible but still fetching, so the zoom waits for
            // OnGpsLoadStateChanged.
            if (IsLoadingGps)
            {
                QueueZoomAfterGpsLoad();
                return;
            }

            // GPS is visible and not pending, so the zoom is requested right away, always in
            // station coordinates.
            _eventSystem.Raise(new ProjectGpsZoomRequestedEvent(
                Id,
                Name,
                CoordinateSource.StationStackCoordinates));
        }

       
        [RelayCommand]
        public void ShowDataPlot()
        {
            // Only raises an event; whichever handler subscribes to it opens the plot.
            _eventSystem.Raise(new ShowProjectRawDataPlotEvent(Id));
        }

        [RelayCommand]
        public async Task AutoDivideLines()
        {
            // Line division starts only after the user confirms. Cancelling raises no event.
            bool confirmed = await _dialogs.ShowConfirmAsync(
                AppResources.ContextMenu_AutoDivideLines,
                AppResources.LineDivision_ConfirmMessage,
                AppResources.Button_Continue,
                AppResources.Button_Cancel);

            if (!confirmed)
            {
                return;
            }

            _eventSystem.Raise(new AutoDivideProjectLinesRequestedEvent(Id));
        }

        [RelayCommand]
        public void SwitchLineConfig()
        {
            // Only raises an event carrying this project's id for line-config management.
            _eventSystem.Raise(new ManageLineConfigsRequestedEvent(Id));
        }

        [RelayCommand]
        public async Task DrawLineOnMap()
        {
            // The dialog opens with the configured manual search radius. A null result means
            // cancel, and the pattern unwraps a non-null value into meters.
            double? radius = await _lineSearchRadiusDialog.ShowAsync(_lineToolsSettings.Value.ManualSearchRadiusMeters);
            if (radius is not { } meters)
            {
                return;
            }

            _eventSystem.Raise(new StartDrawingLineRequestedEvent(Id, meters));
        }

        private void OnLineDivisionStatus(object? sender, ProjectLineDivisionStatusEvent e)
        {
            // Status events from other projects are ignored.
            if (e.ProjectUid != Id)
            {
                return;
            }

            // IsBusy and BusyStatus follow the running flag and message of the latest status
            // event.
            IsBusy = e.IsRunning;
            BusyStatus = e.Message;
        }

        #endregion

        #region Drag and Drop Commands

        [RelayCommand]
        public async Task ShowImportDialogAsync()
        {
            // Runs only while the row is marked as importing. Otherwise the command does nothing.
            if (!IsImporting)
            {
                return;
            }

            await _fileImportDialog.TryShowActiveAsync();
        }

        [RelayCommand]
        public async Task RunInversionAsync()
        {
            try
            {
                // The status text is cleared only after a successful open. After a handled failure
                // it keeps the failure message.
                StatusMessage = AppResources.Project_OpeningInversionSetup;
                await _inversionDialog.OpenInversionDialogAsync(Id);
                StatusMessage = "";
            }
            catch (Exception ex) when (IsUiResourceFailure(ex))
            {
                // Cast and XAML load failures are rethrown with their original stack instead of
                // being shown in a message dialog.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged with the project id and shown to the user with the
                // exception's message.
                StatusMessage = AppResources.Project_InversionFailed;
                _logger.LogError(ex, "Failed to open the inversion setup for project {ProjectId}", Id);
                await _dialogs.ShowAsync(AppResources.Lupus_InversionFailedTitle, ex.Message, (string?)null);
            }
        }

        /// <summary>
        /// Picks out the exception types that RunInversionAsync lets propagate.
        /// </summary>
        private static bool IsUiResourceFailure(Exception ex)
            => ex is InvalidCastException or Avalonia.Markup.Xaml.XamlLoadException;
        #endregion
    }
}
