/*
 * Shows one stored resistivity profile as a model plot and ties it to the map, the 1D model window
 * and the saved bar width. LoadProfile parses the profile's JSON into station models, builds the
 * inner ModelPlotViewModel plot from them, and caches the stations and GPS samples used by the
 * pointer and click handlers. Pointer moves relay a throttled live GPS position through the event
 * system, and a cleared flag makes sure each clear is raised once. Most flags and commands forward
 * to the inner plot view model or its color scale, and the PropertyChanged relays keep the
 * mirrored flags in step. The bar width is read per project, saved with this instance as the
 * source, and applied when another view changes it.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Features.ProfilePlot.Domain.Entities;
using TEMImage.Features.ProfilePlot.Domain.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Contracts.Model1dWindow;
using TEMImage.Shared.Events.Events.Map;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.ColorScale;
using TEMImage.Shared.UI.Plot.ModelPlot;
using TEMImage.Shared.UI.Plot.ModelPlot.Entities;
using TEMImage.Shared.UI.Plot.ModelPlot.Enums;
using TEMImage.Shared.Utilities.SavePlot;

namespace TEMImage.Features.ProfilePlot.Presentation.ViewModels;

public sealed partial class ProfilePlotViewModel : ObservableObject, IDisposable, IModelPlotContextStationTarget
{
    private readonly IDialogService _dialogs;
    private readonly IEventSystem _events;
    private readonly IModel1dWindowContract _model1dWindowContract;
    private readonly IProfileBarWidth _barWidth;
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<ProfilePlotViewModel> _logger;
    /// <summary>
    /// Null until a profile with a positive ProjectId and at least one drawable station is loaded;
    /// bar width loading, saving and the external-change filter depend on it.
    /// </summary>
    private int? _currentProjectId;

    public ModelPlotViewModel ModelPlotVm { get; internal set; }
    public IColorScaleViewModel ColorScale => ModelPlotVm.ColorScale;

    public string Title { get; }

    public bool IsElevationModeSelected => ModelPlotVm.VerticalMode == ModelVerticalMode.Elevation;

    public bool IsDepthModeSelected => ModelPlotVm.VerticalMode == ModelVerticalMode.Depth;

    public bool IsJetPaletteSelected => ModelPlotVm.ColorScale.IsJetPaletteSelected;

    public bool IsTurboPaletteSelected => ModelPlotVm.ColorScale.IsTurboPaletteSelected;

    public bool IsGistNcarPaletteSelected => ModelPlotVm.ColorScale.IsGistNcarPaletteSelected;

    public bool IsRainbowPaletteSelected => ModelPlotVm.ColorScale.IsRainbowPaletteSelected;

    public bool IsCertR1PaletteSelected => ModelPlotVm.ColorScale.IsCertR1PaletteSelected;

    public bool IsViridisPaletteSelected => ModelPlotVm.ColorScale.IsViridisPaletteSelected;

    public bool IsColorMapFlipped => ModelPlotVm.ColorScale.IsColorMapFlipped;

    /// <summary>
    /// Kept only here and not in the inner view model, so ApplyXAxisDirection must reapply it
    /// whenever a new plot model (and with it a new X axis) is built.
    /// </summary>
    public bool IsXAxisFlipped { get; private set; }

    public bool ShowDoiLine => ModelPlotVm.ShowDoiLine;

    public bool ShowDataFitLine => ModelPlotVm.ShowDataFitLine;

    public bool IsBar1DViewSelected => ModelPlotVm.DisplayMode == ModelDisplayMode.Bar1D;

    public bool IsInterpolatedOnlyViewSelected => ModelPlotVm.DisplayMode == ModelDisplayMode.Interpolated;

    public bool IsBothViewsSelected => ModelPlotVm.DisplayMode == ModelDisplayMode.Both;

    /// <summary>
    /// The axis caption follows the vertical mode, and the VerticalMode relay raises it again when
    /// the mode changes.
    /// </summary>
    public string ModelTitle => ModelPlotVm.VerticalMode == ModelVerticalMode.Elevation
        ? Resources.ModelPlot_ElevationM
        : Resources.ModelPlot_DepthM;

    public bool IsDoiOpacity100Selected => IsDoiOpacityValue(1.0);
    public bool IsDoiOpacity90Selected => IsDoiOpacityValue(0.9);
    public bool IsDoiOpacity80Selected => IsDoiOpacityValue(0.8);
    public bool IsDoiOpacity70Selected => IsDoiOpacityValue(0.7);
    public bool IsDoiOpacity60Selected => IsDoiOpacityValue(0.6);
    public bool IsDoiOpacity50Selected => IsDoiOpacityValue(0.5);
    public bool IsDoiOpacity40Selected => IsDoiOpacityValue(0.4);
    public bool IsDoiOpacity30Selected => IsDoiOpacityValue(0.3);
    public bool IsDoiOpacity20Selected => IsDoiOpacityValue(0.2);
    public bool IsDoiOpacity10Selected => IsDoiOpacityValue(0.1);
    public bool IsDoiOpacity0Selected => IsDoiOpacityValue(0.0);

    /// <summary>
    /// A tolerance of 0.005 lets a slightly inexact stored opacity still tick its menu item, e.g.
    /// 0.7000000001 selects 70%, while neighbouring steps 0.1 apart never both match.
    /// </summary>
    private bool IsDoiOpacityValue(double value) => Math.Abs(ModelPlotVm.DoiBelowOpacity - value) < 0.005;

    /// <summary>
    /// The three display-mode setters act like radio buttons: only a true value is forwarded, so
    /// unchecking an item never leaves the plot without a mode.
    /// </summary>
    public bool IsDisplayMode1D
    {
        get => ModelPlotVm.IsDisplayMode1D;
        set
        {
            if (value)
                ModelPlotVm.IsDisplayMode1D = true;
        }
    }

    public bool IsDisplayModeInterpolated
    {
        get => ModelPlotVm.IsDisplayModeInterpolated;
        set
        {
            if (value)
                ModelPlotVm.IsDisplayModeInterpolated = true;
        }
    }

    public bool IsDisplayModeBoth
    {
        get => ModelPlotVm.IsDisplayModeBoth;
        set
        {
            if (value)
                ModelPlotVm.IsDisplayModeBoth = true;
        }
    }

    /// <summary>
    /// Relays changes of the inner plot view model as changes of the mirrored properties here, so
    /// bindings on this view model refresh when the plot state changes from either side.
    /// </summary>
    private void OnModelPlotVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ModelPlotViewModel.DisplayMode):
                OnPropertyChanged(nameof(IsDisplayMode1D));
                OnPropertyChanged(nameof(IsDisplayModeInterpolated));
                OnPropertyChanged(nameof(IsDisplayModeBoth));
                OnPropertyChanged(nameof(IsBar1DViewSelected));
                OnPropertyChanged(nameof(IsInterpolatedOnlyViewSelected));
                OnPropertyChanged(nameof(IsBothViewsSelected));
                break;
            case nameof(ModelPlotViewModel.VerticalMode):
                OnPropertyChanged(nameof(IsElevationModeSelected));
                OnPropertyChanged(nameof(IsDepthModeSelected));
                OnPropertyChanged(nameof(ModelTitle));
                break;
            case nameof(ModelPlotViewModel.ShowDoiLine):
                OnPropertyChanged(nameof(ShowDoiLine));
                break;
            case nameof(ModelPlotViewModel.ShowDataFitLine):
                OnPropertyChanged(nameof(ShowDataFitLine));
                break;
            // A rebuilt plot model brings a fresh X axis with default positions, so the flip state
            // has to be applied to it again.
            case nameof(ModelPlotViewModel.PlotModel):
                ApplyXAxisDirection();
                break;
            // Every opacity item is raised, so both the newly matched one and the one that stops
            // matching update.
            case nameof(ModelPlotViewModel.DoiBelowOpacity):
                RaiseDoiOpacitySelectionChanged();
                break;
        }
    }

    /// <summary>
    /// Swapping the axis start and end positions mirrors the axis on screen without touching the
    /// data or the zoom range; it does nothing until a plot has been built.
    /// </summary>
    private void ApplyXAxisDirection()
    {
        var axis = ModelPlotVm.XAxis;
        if (axis is null) return;

        axis.StartPosition = IsXAxisFlipped ? 1.0 : 0.0;
        axis.EndPosition = IsXAxisFlipped ? 0.0 : 1.0;
        // Passing false redraws the plot without recomputing its series data.
        axis.PlotModel?.InvalidatePlot(false);
    }

    private void RaiseDoiOpacitySelectionChanged()
    {
        OnPropertyChanged(nameof(IsDoiOpacity0Selected));
        OnPropertyChanged(nameof(IsDoiOpacity10Selected));
        OnPropertyChanged(nameof(IsDoiOpacity20Selected));
        OnPropertyChanged(nameof(IsDoiOpacity30Selected));
        OnPropertyChanged(nameof(IsDoiOpacity40Selected));
        OnPropertyChanged(nameof(IsDoiOpacity50Selected));
        OnPropertyChanged(nameof(IsDoiOpacity60Selected));
        OnPropertyChanged(nameof(IsDoiOpacity70Selected));
        OnPropertyChanged(nameof(IsDoiOpacity80Selected));
        OnPropertyChanged(nameof(IsDoiOpacity90Selected));
        OnPropertyChanged(nameof(IsDoiOpacity100Selected));
    }

    /// <summary>
    /// A palette change raises all six palette flags, so the old selection unticks while the new
    /// one ticks.
    /// </summary>
    private void OnColorScalePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(IColorScaleViewModel.SelectedColorMap):
                OnPropertyChanged(nameof(IsJetPaletteSelected));
                OnPropertyChanged(nameof(IsTurboPaletteSelected));
                OnPropertyChanged(nameof(IsGistNcarPaletteSelected));
                OnPropertyChanged(nameof(IsRainbowPaletteSelected));
                OnPropertyChanged(nameof(IsCertR1PaletteSelected));
                OnPropertyChanged(nameof(IsViridisPaletteSelected));
                break;
            case nameof(IColorScaleViewModel.IsColorMapFlipped):
                OnPropertyChanged(nameof(IsColorMapFlipped));
                break;
        }
    }

    /// <summary>
    /// Also registered as the inner view model's background callback; it does nothing until a plot
    /// model exists.
    /// </summary>
    public void SetPlotBackgroundFromView(Color color)
    {
        // Converts the Avalonia color channel by channel into OxyPlot's color type, keeping the
        // alpha.
        var oxy = OxyColor.FromArgb(color.A, color.R, color.G, color.B);
        var model = ModelPlotVm.PlotModel;
        if (model is not null)
        {
            model.PlotAreaBackground = oxy;
            model.InvalidatePlot(false);
        }
    }

    /// <summary>
    /// Built by the inner view model after each plot build and searched by FindNearestGpsAtX, which
    /// needs it sorted by ProfileCoordinate.
    /// </summary>
    private ModelPlotViewModel.GpsSample[] _gpsSamples = Array.Empty<ModelPlotViewModel.GpsSample>();
    /// <summary>
    /// The drawable stations of the current profile; FindNearestStation searches it for clicks and
    /// context menu commands.
    /// </summary>
    private IReadOnlyList<StationPlotModel> _profileStations = Array.Empty<StationPlotModel>();
    /// <summary>
    /// Used to label models sent to the 1D window and as the name passed to the plot export.
    /// </summary>
    private string _currentProfileName = string.Empty;

    /// <summary>
    /// Creates and owns the inner plot view model, subscribes to its change notifications and to
    /// shared bar-width changes, and routes plot pointer and click callbacks to the handlers here;
    /// Dispose undoes each subscription.
    /// </summary>
    public ProfilePlotViewModel(
        string title,
        IDialogService dialogs,
        IColorScaleViewModel colorScale,
        IOxyResourceResolver oxyResourceResolver,
        IPlotStyler plotStyler,
        IDispatcher dispatcher,
        IEventSystem events,
        IModel1dWindowContract model1dWindowContract,
        IProfileBarWidth barWidth,
        ILogger<ProfilePlotViewModel> logger)
    {
        Title = title;
        _dialogs = dialogs;
        // Only the event system is checked for null here; the other dependencies are used as
        // passed.
        _events = events ?? throw new ArgumentNullException(nameof(events));
        _model1dWindowContract = model1dWindowContract;
        _barWidth = barWidth;
        _dispatcher = dispatcher;
        _logger = logger;

        ModelPlotVm = new ModelPlotViewModel(colorScale, oxyResourceResolver, plotStyler, dispatcher);
        ModelPlotVm.PropertyChanged += OnModelPlotVmPropertyChanged;
        ModelPlotVm.ColorScale.PropertyChanged += OnColorScalePropertyChanged;
        _isLiveGpsCleared = false;
        // Cursor moves over the plot drive the live GPS relay; only the profile X is used and the
        // second value is ignored.
        ModelPlotVm.OnCursorPositionChanged = (x, _) => OnPointerProfileXChanged(x);
        ModelPlotVm.OnPlotResized = () =>
        {
        };
        ModelPlotVm.OnBackgroundColorChanged = SetPlotBackgroundFromView;
        ModelPlotVm.OnModelLeftClicked = OnModelLeftClicked;
        ModelPlotVm.OnModelRightClicked = OnModelContextRequested;
        // The shared bar-width source raises for every instance, so the handler filters by source
        // and project.
        _barWidth.BarWidthChanged += OnBarWidthChangedExternally;
    }

    /// <summary>
    /// Applies a bar width changed elsewhere for the same project. Changes raised
    /// by this instance are ignored, and the value is only reflected here rather
    /// than saved again.
    /// </summary>
    private void OnBarWidthChangedExternally(object? sender, ProfileBarWidthChangeEventArgs e)
    {
        // Changes raised by this instance (passed as the source in PersistBarWidthAsync) or meant
        // for another project return early.
        if (ReferenceEquals(e.Source, this) || _currentProjectId != e.ProjectId)
            return;

        // Posted to the dispatcher because the event may arrive on another thread and the plot
        // view model is bound to the UI.
        _dispatcher.Post(() =>
        {
            // The project is checked again inside the callback because a new profile may have been
            // loaded before the posted work runs; the equality test skips a redundant redraw.
            if (_currentProjectId == e.ProjectId && !Equals(ModelPlotVm.BarWidth, e.BarWidth))
                ModelPlotVm.BarWidth = e.BarWidth;
        });
    }

    /// <summary>
    /// Unsubscribes from the shared bar-width source first, since it outlives this view model and
    /// would otherwise keep it reachable and keep calling into the disposed plot.
    /// </summary>
    public void Dispose()
    {
        _barWidth.BarWidthChanged -= OnBarWidthChangedExternally;
        ModelPlotVm.ColorScale.PropertyChanged -= OnColorScalePropertyChanged;
        ModelPlotVm.PropertyChanged -= OnModelPlotVmPropertyChanged;
        ModelPlotVm.Dispose();
    }

    /// <summary>
    /// Returns false with an empty payload for blank input, "{}", a null result or a parse error;
    /// on success every array or list that the JSON left out is set to an empty one, so callers can
    /// index and count without null checks.
    /// </summary>
    private bool TryParsePayload(
        long profileId,
        string json,
        out ProfileDataPayload payload)
    {
        payload = new ProfileDataPayload();
        // "{}" is treated like no data, so a profile saved without results shows an empty plot
        // without a parse attempt.
        if (string.IsNullOrWhiteSpace(json) || json == "{}") return false;

        try
        {
            var parsed = System.Text.Json.JsonSerializer.Deserialize<ProfileDataPayload>(json);
            if (parsed is null) return false;

            payload = parsed;
            payload.UTMx ??= Array.Empty<double>();
            payload.UTMy ??= Array.Empty<double>();
            payload.UTMz ??= Array.Empty<double>();
            payload.Latitude ??= Array.Empty<double>();
            payload.Longitude ??= Array.Empty<double>();
            payload.Elevation ??= Array.Empty<double>();
            payload.Distance ??= Array.Empty<double>();
            payload.DataResidual ??= Array.Empty<double>();
            payload.DOI ??= Array.Empty<double?>();
            payload.Resistivity ??= new List<double[]>();
            payload.Thickness ??= new List<double[]>();
            return true;
        }
        catch (Exception ex)
        {
            // A malformed payload is logged and LoadProfile then shows an empty plot instead of
            // throwing.
            _logger.LogWarning(ex, "Could not parse the stored data of profile {ProfileId}; showing an empty plot", profileId);
            return false;
        }
    }

    /// <summary>
    /// Turns the payload's per-station arrays into plot stations; the station count is set by the
    /// two layer lists, and the other arrays only supply values where they are long enough.
    /// </summary>
    private static List<StationPlotModel> BuildStationPlotModels(
        ProfileDataPayload payload)
    {
        // E.g. 12 resistivity rows and 10 thickness rows give 10 stations; the extra rows are
        // ignored.
        var stationCount = Math.Min(payload.Resistivity.Count, payload.Thickness.Count);
        if (stationCount <= 0) return new List<StationPlotModel>();

        var stations = new List<StationPlotModel>(stationCount);
        for (var index = 0; index < stationCount; index++)
        {
            var resistivities = payload.Resistivity[index] ?? Array.Empty<double>();
            var thicknesses = payload.Thickness[index] ?? Array.Empty<double>();
            // Stations without layer data are skipped, so list positions in the result can differ
            // from payload indices, while coordinates are still read at the payload index.
            if (resistivities.Length == 0 || thicknesses.Length == 0)
            {
                continue;
            }

            var layers = new List<ResistivityLayer>(resistivities.Length);
            // One layer per resistivity value, each paired with the thickness at the same index.
            for (var layerIndex = 0; layerIndex < resistivities.Length; layerIndex++)
            {
                layers.Add(new ResistivityLayer
                {
                    Resistivity = resistivities[layerIndex],
                    Thickness = thicknesses[layerIndex]
                });
            }

            // Falls back to the station index as its profile coordinate when Distance is missing,
            // e.g. station 3 sits at 3; Z takes Elevation, then UTMz, then 0.
            stations.Add(new StationPlotModel
            {
                ProfileCoordinate = GetValue(payload.Distance, index, index),
                ZCoordinate = GetValue(payload.Elevation, index, GetValue(payload.UTMz, index, 0.0)),
                XCoordinate = GetValue(payload.UTMx, index, 0.0),
                YCoordinate = GetValue(payload.UTMy, index, 0.0),
                Latitude = GetCoordinate(payload.Latitude, index),
                Longitude = GetCoordinate(payload.Longitude, index),
                DataFit = GetValue(payload.DataResidual, index, double.NaN),
                DOI = GetValue(payload.DOI, index, double.NaN) ?? double.NaN,
                Layers = layers,
                Time = DateTime.MinValue,
                LineNumber = -1
            });
        }

        return stations;
    }

    /// <summary>
    /// Returns the fallback for any index outside the array, so short or empty payload arrays never
    /// throw.
    /// </summary>
    private static double GetValue(double[] values, int index, double fallback) =>
        index >= 0 && index < values.Length ? values[index] : fallback;

    /// <summary>
    /// Nullable overload used for DOI; a stored null stays null, and the caller turns it into NaN.
    /// </summary>
    private static double? GetValue(double?[] values, int index, double? fallback) =>
        index >= 0 && index < values.Length ? values[index] : fallback;

    /// <summary>
    /// Missing or non-finite latitude or longitude becomes null, which disables copying the GPS
    /// location for that station.
    /// </summary>
    private static double? GetCoordinate(double[] values, int index)
    {
        if (index < 0 || index >= values.Length || !double.IsFinite(values[index]))
            return null;
        return values[index];
    }

    /// <summary>
    /// Tick of the last live GPS relay; relays are throttled to at most one per
    /// <see cref="MapLiveGpsMinIntervalMs"/>.
    /// </summary>
    private long _lastLiveGpsTick;
    /// <summary>
    /// At about 33 ms, cursor relays are capped near 30 per second; moves inside the window are
    /// dropped and not replayed later.
    /// </summary>
    private const int MapLiveGpsMinIntervalMs = 33;

    /// <summary>
    /// Last live GPS position relayed to the map view, tagged with the project it
    /// came from. Positions close to it are not sent again.
    /// </summary>
    private (double Latitude, double Longitude, long ProjectId)? _lastLiveGpsCoordinate;

    /// <summary>The project the live relays of the current profile plot are tagged with.</summary>
    private long? _liveGpsProjectId;

    /// <summary>Whether the live GPS marker has been cleared and not yet repositioned since.</summary>
    private bool _isLiveGpsCleared;

    /// <summary>
    /// Compared per component against the last relayed coordinate, e.g. a move from 500.0000 to
    /// 500.0008 is not sent again, while 500.0000 to 500.0020 is.
    /// </summary>
    private const double LiveGpsCoordinateEpsilon = 0.001;

    // Plausibility bounds for UTM coordinates in meters.
    private const double MaxAbsUtmX = 1.0e7;
    private const double MaxAbsUtmY = 2.0e7;

    /// <summary>
    /// Profile X of the last context request; <see cref="CanCopyGpsLocation"/>
    /// and the context commands use the station nearest to it.
    /// </summary>
    private double? _pendingContextProfileX;

    /// <summary>
    /// Called whenever the cursor moves over the profile plot. Finds the GPS
    /// sample along the line nearest the pointer and asks the map to preview its
    /// location. When there is no GPS sample, no project, or
    /// <paramref name="profileX"/> is not a finite number, relays the live cursor
    /// as cleared so the map can hide its marker.
    /// </summary>
    public void OnPointerProfileXChanged(double? profileX)
    {
        // Leaving the plot area or a NaN position clears the marker at once, without waiting for
        // the throttle window.
        if (profileX is null || !double.IsFinite(profileX.Value))
        {
            ClearLiveGpsIfNeeded();
            return;
        }

        // TickCount64 is a monotonic millisecond counter, so the difference is not affected by
        // clock changes.
        var tick = Environment.TickCount64;
        if (tick - _lastLiveGpsTick < MapLiveGpsMinIntervalMs) return;

        // Uses the sample cache rebuilt after each plot build, so an empty or unloaded profile
        // yields null and clears the marker.
        var found = FindNearestGpsAtX(profileX.Value);
        if (found is not null)
        {
            // A null or non-positive project id means the loaded profile has no project context.
            if (_liveGpsProjectId is null or <= 0)
            {
                // No project context yet; there is nothing the map could render.
                ClearLiveGpsIfNeeded();
                _lastLiveGpsTick = tick;
                return;
            }

            var coordinate = (found.Value.Latitude, found.Value.Longitude, ProjectId: _liveGpsProjectId.Value);
            // A position is raised when nothing was sent yet, when it moved beyond the epsilon or
            // switched project, or when the marker was cleared in the meantime, so re-entering the
            // plot re-publishes it even at the same spot.
            if (_lastLiveGpsCoordinate is null
                || !AreCoordinatesClose(_lastLiveGpsCoordinate.Value, coordinate)
                || _isLiveGpsCleared)
            {
                _events.Raise(new PlotCursorLiveGpsPositionChangedEvent(
                    coordinate.Latitude,
                    coordinate.Longitude,
                    coordinate.ProjectId,
                    false));
                _lastLiveGpsCoordinate = coordinate;
                _isLiveGpsCleared = false;
            }
        }
        else
        {
            ClearLiveGpsIfNeeded();
        }

        // The tick is stored after both found and not-found results, so clears count toward the
        // throttle too.
        _lastLiveGpsTick = tick;
    }

    /// <summary>
    /// Clears the live GPS marker when the pointer leaves the profile view.
    /// Subsequent re-entries must re-publish the nearest point.
    /// </summary>
    public void OnPointerExited()
    {
        ClearLiveGpsIfNeeded();
    }

    /// <summary>
    /// Must run after every BuildPlotModel call, since the samples are read from the plot just
    /// built.
    /// </summary>
    private void RebuildGpsSamples()
    {
        _gpsSamples = ModelPlotVm.GetGPSPositions();
    }

    /// <summary>
    /// Binary search for the first sample whose ProfileCoordinate is not below xPosition, then
    /// picks the closer neighbour; positions before the first sample or past the last one snap to
    /// that end sample.
    /// </summary>
    private (double Latitude, double Longitude)? FindNearestGpsAtX(double xPosition)
    {
        if (_gpsSamples.Length == 0) return null;

        // After the loop insertionPoint is the index of the first sample with ProfileCoordinate >=
        // xPosition, or the length when there is none.
        var insertionPoint = 0;
        var high = _gpsSamples.Length - 1;
        while (insertionPoint <= high)
        {
            var mid = insertionPoint + (high - insertionPoint) / 2;
            if (_gpsSamples[mid].ProfileCoordinate < xPosition)
            {
                insertionPoint = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        if (insertionPoint <= 0)
        {
            var first = _gpsSamples[0];
            return (first.UtmX, first.UtmY);
        }

        if (insertionPoint >= _gpsSamples.Length)
        {
            var last = _gpsSamples[^1];
            return (last.UtmX, last.UtmY);
        }

        var rightSample = _gpsSamples[insertionPoint];
        var leftSample = _gpsSamples[insertionPoint - 1];
        var rightDiff = Math.Abs(rightSample.ProfileCoordinate - xPosition);
        // E.g. samples at 0, 10 and 20 and xPosition 14 give insertionPoint 2, left diff 4 and
        // right diff 6, so the sample at 10 wins; at 15 the <= hands the tie to the left sample.
        var closest = Math.Abs(xPosition - leftSample.ProfileCoordinate) <= rightDiff
            ? leftSample
            : rightSample;

        return (closest.UtmX, closest.UtmY);
    }

    /// <summary>
    /// The cleared flag makes repeated clears a no-op, so pointer exits and empty positions raise
    /// at most one clear event until a position is sent again.
    /// </summary>
    private void ClearLiveGpsIfNeeded()
    {
        if (_isLiveGpsCleared)
        {
            return;
        }

        _events.Raise(PlotCursorLiveGpsPositionChangedEvent.Clear());
        // Dropping the last coordinate makes the next found sample be sent even if it is close to
        // the old one.
        _lastLiveGpsCoordinate = null;
        _isLiveGpsCleared = true;
    }

    /// <summary>
    /// Coordinates from different projects never count as close, so a project switch always
    /// re-sends.
    /// </summary>
    private static bool AreCoordinatesClose(
        (double Latitude, double Longitude, long ProjectId) left,
        (double Latitude, double Longitude, long ProjectId) right) =>
        left.ProjectId == right.ProjectId
        && Math.Abs(left.Latitude - right.Latitude) <= LiveGpsCoordinateEpsilon
        && Math.Abs(left.Longitude - right.Longitude) <= LiveGpsCoordinateEpsilon;

    /// <summary>
    /// Resets the live GPS, context-menu and project state before parsing, so no value from the
    /// previous profile survives; a null entry, bad JSON or a payload without drawable stations
    /// still rebuilds an empty plot and empties the caches.
    /// </summary>
    public void LoadProfile(ProfileListEntry? entry)
    {
        // Clearing first hides the previous profile's map marker while its project id is still in
        // place.
        ClearLiveGpsIfNeeded();
        // Drops any pending right-click position, which also refreshes CanCopyGpsLocation and the
        // copy command's enabled state.
        OnModelContextRequested(null);
        _lastLiveGpsCoordinate = null;
        _liveGpsProjectId = null;
        _currentProjectId = null;
        _currentProfileName = entry?.ProfileName ?? string.Empty;
        // The profile name is set before parsing, so even a failed load labels exports with it.
        if (entry is null || !TryParsePayload(entry.Id, entry.ProfileData, out var model))
        {
            _profileStations = Array.Empty<StationPlotModel>();
            ModelPlotVm.BuildPlotModel(
                Array.Empty<StationPlotModel>());
            RebuildGpsSamples();
            return;
        }

        var profileStations = BuildStationPlotModels(model);
        if (profileStations.Count == 0)
        {
            _profileStations = Array.Empty<StationPlotModel>();
            ModelPlotVm.BuildPlotModel(
                Array.Empty<StationPlotModel>());
            RebuildGpsSamples();
            return;
        }

        // A non-positive ProjectId counts as no project, so bar width is neither loaded nor saved
        // and live GPS is not relayed.
        _currentProjectId = model.ProjectId <= 0 ? null : (int)model.ProjectId;
        _liveGpsProjectId = _currentProjectId is { } liveProject ? (long)liveProject : null;
        _profileStations = profileStations;
        ModelPlotVm.BuildPlotModel(
            profileStations);
        // The new plot model has a fresh X axis, so the current flip state is applied right after
        // the build.
        ApplyXAxisDirection();
        if (_currentProjectId is { } projectId)
        {
            // Started without awaiting so loading stays synchronous; failures are logged inside
            // the task.
            _ = ApplyStoredBarWidthAsync(projectId);
        }

        // The sample cache is rebuilt after the plot build so it matches the stations just drawn.
        RebuildGpsSamples();
    }

    /// <summary>
    /// Reads the stored bar width for the project and applies it to the plot; failures are logged
    /// and leave the plot's width as it was.
    /// </summary>
    private async Task ApplyStoredBarWidthAsync(int projectId)
    {
        try
        {
            var stored = await _barWidth.GetBarWidthAsync(projectId);
            // A missing, zero or negative stored width becomes 0.0, which the log message below
            // calls the auto width.
            ModelPlotVm.BarWidth = stored is { } width && width > 0.0 ? width : 0.0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Could not load the bar width for project {ProjectId}; leaving it at the auto width",
                projectId);
        }
    }

    /// <summary>
    /// Stores the right-clicked profile X for the context menu commands and refreshes the copy
    /// command's enabled state; null clears it.
    /// </summary>
    public void OnModelContextRequested(double? profileX)
    {
        _pendingContextProfileX = profileX;
        // The command's CanExecute reads CanCopyGpsLocation, so both the property and the command
        // must be refreshed.
        OnPropertyChanged(nameof(CanCopyGpsLocation));
        CopyGpsLocationCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Lets other code pick the context station by profile coordinate through the same path as a
    /// right click.
    /// </summary>
    public void SetContextStationAtProfileCoordinate(double profileCoordinate)
    {
        OnModelContextRequested(profileCoordinate);
    }

    /// <summary>
    /// Whether the station nearest the pending right-click position has GPS
    /// coordinates that can be copied.
    /// </summary>
    public bool CanCopyGpsLocation
    {
        get
        {
            // Evaluated on each read against the current station list, so it stays correct after a
            // new profile loads.
            var station = FindNearestStation(_pendingContextProfileX);
            return station?.Latitude is not null && station.Longitude is not null;
        }
    }

    /// <summary>
    /// Adds the nearest station's model to the 1D window when it is open, and marks the clicked
    /// position on the plot.
    /// </summary>
    public void OnModelLeftClicked(double? profileX, bool controlPressed = false)
    {
        var station = FindNearestStation(profileX);
        if (station is null)
        {
            return;
        }

        // The layers are converted through HalfSpaceLayers, and the label combines the profile
        // name with the station's line number and profile coordinate.
        _model1dWindowContract.AddModelIfOpen(new Model1dWindowDialogInfo(
            ToResistivities(station),
            ToThicknesses(station),
            station.DOI,
            FormatModelLabel(station),
            station.Latitude,
            station.Longitude));

        // The marker goes at the clicked X, not at the station's own coordinate.
        ModelPlotVm.ShowSelectionMarkerAt(profileX);
    }

    [RelayCommand]
    private void OpenModel1dWindow()
    {
        // Uses the station nearest the last right-click position and opens the 1D window with it;
        // without a pending position or stations it does nothing.
        var station = FindNearestStation(_pendingContextProfileX);
        if (station is null)
        {
            return;
        }

        _model1dWindowContract.OpenWithModel(new Model1dWindowDialogInfo(
            ToResistivities(station),
            ToThicknesses(station),
            station.DOI,
            FormatModelLabel(station),
            station.Latitude,
            station.Longitude));
    }

    /// <summary>
    /// Copies the station nearest the right-clicked position to the clipboard
    /// as WGS84 decimal degrees. CanExecute is driven by
    /// <see cref="CanCopyGpsLocation"/>, so the item is disabled where there is
    /// no station or no GPS fix.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCopyGpsLocation))]
    private async Task CopyGpsLocation()
    {
        var station = FindNearestStation(_pendingContextProfileX);
        // The pattern both checks for a station and takes its non-null latitude and longitude in
        // one step.
        if (station is not { Latitude: { } latitude, Longitude: { } longitude })
        {
            return;
        }

        // Invariant culture keeps a decimal point in any UI language, and seven decimals are about
        // one centimetre of latitude.
        var text = string.Format(
            Resources.ModelPlot_CopyGpsLocationFormat,
            latitude.ToString("0.0000000", System.Globalization.CultureInfo.InvariantCulture),
            longitude.ToString("0.0000000", System.Globalization.CultureInfo.InvariantCulture));

        // Only a classic desktop lifetime with a main window exposes a clipboard here; otherwise
        // the command completes without copying.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
            && lifetime.MainWindow is { } window
            && window.Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(text);
        }
    }

    /// <summary>
    /// Linear scan over the drawable stations; stations with a non-finite coordinate are skipped,
    /// and on equal distances the first in list order wins because the comparison is strict.
    /// </summary>
    private StationPlotModel? FindNearestStation(double? profileX)
    {
        if (profileX is null || !double.IsFinite(profileX.Value) || _profileStations.Count == 0)
        {
            return null;
        }

        StationPlotModel? best = null;
        var bestDistance = double.MaxValue;
        foreach (var station in _profileStations)
        {
            if (!double.IsFinite(station.ProfileCoordinate))
            {
                continue;
            }

            var distance = Math.Abs(station.ProfileCoordinate - profileX.Value);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = station;
            }
        }

        return best;
    }

    /// <summary>
    /// Both conversions go through HalfSpaceLayers, so resistivities and thicknesses are built with
    /// the same layer rules.
    /// </summary>
    private static double[] ToResistivities(StationPlotModel station) => HalfSpaceLayers.ToResistivities(station.Layers);

    private static double[] ToThicknesses(StationPlotModel station) => HalfSpaceLayers.ToThicknesses(station.Layers);

    /// <summary>
    /// No second label part is passed, only the profile name, line number and profile coordinate.
    /// </summary>
    private string FormatModelLabel(StationPlotModel station)
    {
        return Model1dWindowLabelFormatter.Format(_currentProfileName, null, station.LineNumber, station.ProfileCoordinate);
    }


    private void ApplyAutoColorScale(IEnumerable<StationPlotModel> stations)
    {
        var validResistivities = stations
            .SelectMany(s => s.Layers)
            .Select(l => l.Resistivity)
            .Where(r => r > 0 && double.IsFinite(r))
            .ToArray();

        if (validResistivities.Length == 0) return;

        var dataMin = validResistivities.Min();
        var dataMax = validResistivities.Max();

        if (dataMin <= 0) return;
    }

    /// <summary>
    /// Rounds down to the nearest power of ten, e.g. 73 → 10, 273 → 100.
    /// Works in log-space to avoid float rounding on exact powers.
    /// </summary>
    private static double RoundDownLog(double value)
    {
        if (value <= 0) return 1.0;
        var exp = Math.Floor(Math.Log10(value));
        return Math.Pow(10.0, exp);
    }

    /// <summary>
    /// Rounds up to the nearest power of ten, e.g. 598 → 1000, 73 → 100.
    /// </summary>
    private static double RoundUpLog(double value)
    {
        if (value <= 0) return 10.0;
        var exp = Math.Ceiling(Math.Log10(value));
        return Math.Pow(10.0, exp);
    }

    private static (OxyColor axisBorder, OxyColor axisTitle, OxyColor gridMajor, OxyColor gridMinor) GetPlotColors()
    {
        var app = Avalonia.Application.Current;
        if (app is not null)
        {
            var axisBorder = GetOxyColorResource(app, "Plot.Border.Color", OxyColors.Gray);
            var axisTitle = GetOxyColorResource(app, "Material.onSurface", OxyColors.Black);
            var gridMajor = GetOxyColorResource(app, "Plot.Grid.Major.Brush", OxyColors.Gray);
            var gridMinor = GetOxyColorResource(app, "Plot.Grid.Minor.Brush", OxyColors.LightGray);
            return (axisBorder, axisTitle, gridMajor, gridMinor);
        }

        return (OxyColors.Gray, OxyColors.Black, OxyColors.Gray, OxyColors.LightGray);
    }

    private static OxyColor GetOxyColorResource(Avalonia.Application app, string key, OxyColor fallback)
    {
        if (app.TryFindResource(key, out var value))
        {
            if (value is ISolidColorBrush brush)
            {
                return OxyColor.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B);
            }
            if (value is Color color)
            {
                return OxyColor.FromArgb(color.A, color.R, color.G, color.B);
            }
        }
        return fallback;
    }

    [RelayCommand]
    private async Task SetBarWidthAsync()
    {
        // Prompts with the current width; a cancelled dialog (null) or an unchanged value leaves
        // everything untouched.
        var current = ModelPlotVm.BarWidth;
        var value = await _dialogs.PromptAsync(current);
        if (value is null || value.Value == current) return;

        ModelPlotVm.BarWidth = value.Value;

        // The width is saved only when a project is known; otherwise it lasts only until the next
        // profile is loaded.
        if (_currentProjectId is { } projectId)
        {
            await PersistBarWidthAsync(projectId, value.Value);
        }
    }

    private async Task PersistBarWidthAsync(int projectId, double barWidth)
    {
        try
        {
            // Passing this as the source lets OnBarWidthChangedExternally ignore the echo of this
            // instance's own change.
            await _barWidth.SaveBarWidthAsync(projectId, barWidth, this);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Could not save the bar width for project {ProjectId}",
                projectId);
        }
    }

    [RelayCommand]
    private void ZoomIn()
    {
        // Zooms the X axis about its current centre, keeping 90% of the visible range.
        if (ModelPlotVm.XAxis is null) return;
        var min = ModelPlotVm.XAxis.ActualMinimum;
        var max = ModelPlotVm.XAxis.ActualMaximum;
        var center = 0.5 * (min + max);
        // E.g. a visible range of 0 to 100 gives centre 50 and half 45, so the new range is 5 to
        // 95.
        var half = 0.5 * (max - min) * 0.9;   // 90% of half-extent
        // Clamped to the plot's absolute X range, so zooming in never reaches past the data
        // extent.
        var newMin = Math.Max(ModelPlotVm.XAbsMin, center - half);
        var newMax = Math.Min(ModelPlotVm.XAbsMax, center + half);
        ModelPlotVm.XAxis.Zoom(newMin, newMax);
        // If PropertyChanged didn't fire for the same values, force a refresh:
        ModelPlotVm.XAxis.PlotModel?.InvalidatePlot(false);
    }

    [RelayCommand]
    private void ResetView()
    {
        ModelPlotVm.ResetViewport();
    }

    [RelayCommand]
    private void SetElevationMode()
    {
        // Manual left-axis limits are cleared only when the mode actually changes, since limits
        // set for one vertical mode do not fit the other; choosing the active mode again keeps
        // them.
        if (ModelPlotVm.VerticalMode != ModelVerticalMode.Elevation)
        {
            ModelPlotVm.LeftYAxisMin = null;
            ModelPlotVm.LeftYAxisMax = null;
        }

        ModelPlotVm.VerticalMode = ModelVerticalMode.Elevation;
        OnPropertyChanged(nameof(IsElevationModeSelected));
        OnPropertyChanged(nameof(IsDepthModeSelected));
    }

    [RelayCommand]
    private void SetDepthMode()
    {
        if (ModelPlotVm.VerticalMode != ModelVerticalMode.Depth)
        {
            ModelPlotVm.LeftYAxisMin = null;
            ModelPlotVm.LeftYAxisMax = null;
        }

        ModelPlotVm.VerticalMode = ModelVerticalMode.Depth;
        OnPropertyChanged(nameof(IsElevationModeSelected));
        OnPropertyChanged(nameof(IsDepthModeSelected));
    }

    [RelayCommand]
    private async Task SetYAxisLimitsAsync()
    {
        // The dialog is seeded with the current left-axis range widened to whole numbers, e.g.
        // -12.4 to 87.2 becomes -13 to 88; the right axis is passed as is.
        var leftMin = ModelPlotVm.YLeftAxis is { } leftYAxis ? Math.Floor(leftYAxis.ActualMinimum) : (double?)null;
        var leftMax = ModelPlotVm.YLeftAxis is { } leftYAxis2 ? Math.Ceiling(leftYAxis2.ActualMaximum) : (double?)null;

        var values = await _dialogs.PromptYAxisLimitsAsync(leftMin, leftMax, ModelPlotVm.YRightAxis?.ActualMinimum, ModelPlotVm.YRightAxis?.ActualMaximum);
        var newMin = values.leftMin;
        var newMax = values.leftMax;
        var newRightMin = values.rightMin;
        var newRightMax = values.rightMax;

        // All four dialog results are applied as returned, with no check between minimum and
        // maximum here.
        ModelPlotVm.LeftYAxisMin = newMin;
        ModelPlotVm.LeftYAxisMax = newMax;
        ModelPlotVm.RightYAxisMin = newRightMin;
        ModelPlotVm.RightYAxisMax = newRightMax;
    }

    [RelayCommand]
    private async Task SetMinMaxAsync()
    {
        var colorScale = ModelPlotVm.ColorScale;
        var (min, max) = await _dialogs.PromptColorScaleRangeAsync(
            colorScale.ColorScaleMin,
            colorScale.ColorScaleMax,
            colorScale.DisplayUnit);
        // Either bound missing, as when the dialog is cancelled, leaves the color scale unchanged.
        if (min is null || max is null) return;

        ApplyColorScaleRange(colorScale, min.Value, max.Value);
    }

    /// <summary>
    /// Applies a new color-scale range, setting Max before Min when the new Min
    /// is not below the current Max, to avoid OxyPlot throwing
    /// "Invalid axis limit values!".
    /// </summary>
    private static void ApplyColorScaleRange(IColorScaleViewModel colorScale, double min, double max)
    {
        // E.g. current range 1 to 100 and new range 200 to 500: the maximum goes to 500 first, so
        // the minimum of 200 is never set above the maximum.
        if (min >= colorScale.ColorScaleMax)
        {
            colorScale.ColorScaleMax = max;
            colorScale.ColorScaleMin = min;
            return;
        }

        // Otherwise the minimum is set first, e.g. 1 to 100 becoming 0.1 to 50 never holds a
        // minimum above the maximum.
        colorScale.ColorScaleMin = min;
        colorScale.ColorScaleMax = max;
    }

    [RelayCommand]
    private void SetBar1DView()
    {
        // The three view commands only set the inner mode; the DisplayMode relay then updates all
        // mirrored view flags.
        ModelPlotVm.DisplayMode = ModelDisplayMode.Bar1D;
    }

    [RelayCommand]
    private void SetInterpolatedOnlyView()
    {
        ModelPlotVm.DisplayMode = ModelDisplayMode.Interpolated;
    }

    [RelayCommand]
    private void SetBothViews()
    {
        ModelPlotVm.DisplayMode = ModelDisplayMode.Both;
    }

    [RelayCommand]
    private void ToggleDataFitLine()
    {
        ModelPlotVm.ShowDataFitLine = !ModelPlotVm.ShowDataFitLine;
    }

    [RelayCommand]
    private void ToggleDoiLine()
    {
        ModelPlotVm.ShowDoiLine = !ModelPlotVm.ShowDoiLine;
    }

    [RelayCommand]
    private void SetDoiOpacity(double value)
    {
        // Out-of-range menu parameters are clamped, e.g. 1.5 becomes 1.0; the DoiBelowOpacity
        // relay then refreshes the tick marks.
        ModelPlotVm.DoiBelowOpacity = Math.Clamp(value, 0.0, 1.0);
    }

    [RelayCommand]
    private void FlipColorMap()
    {
        ModelPlotVm.ColorScale.FlipColorMapCommand.Execute(null);
    }

    [RelayCommand]
    private void FlipXAxis()
    {
        // The flag is raised here by hand because it has no backing change notification of its
        // own.
        IsXAxisFlipped = !IsXAxisFlipped;
        OnPropertyChanged(nameof(IsXAxisFlipped));
        ApplyXAxisDirection();
    }

    [RelayCommand]
    private void SetJetPalette()
    {
        // Palette commands set the map on the shared color scale, and OnColorScalePropertyChanged
        // refreshes the palette flags.
        ModelPlotVm.ColorScale.SelectedColorMap = ColorMapKind.Jet;
    }

    [RelayCommand]
    private void SetTurboPalette()
    {
        ModelPlotVm.ColorScale.SelectedColorMap = ColorMapKind.Turbo;
    }

    [RelayCommand]
    private void SetGistNcarPalette()
    {
        ModelPlotVm.ColorScale.SelectedColorMap = ColorMapKind.GistNcar;
    }

    [RelayCommand]
    private void SetRainbowPalette()
    {
        ModelPlotVm.ColorScale.SelectedColorMap = ColorMapKind.Rainbow;
    }

    [RelayCommand]
    private void SetCertR1Palette()
    {
        ModelPlotVm.ColorScale.SelectedColorMap = ColorMapKind.CertR1;
    }

    [RelayCommand]
    private void SetViridisPalette()
    {
        ModelPlotVm.ColorScale.SelectedColorMap = ColorMapKind.Viridis;
    }

    /// <summary>
    /// Opens the save dialog and exports the profile plot (with its color scale)
    /// as an image.
    /// </summary>
    [RelayCommand]
    private Task SavePlot() =>
        global::TEMImage.Shared.Utilities.SavePlot.SavePlot.ExportWithDialogAsync(ModelPlotVm.PlotModel, ModelPlotVm.ColorScale, _logger, _currentProfileName);

    private readonly record struct GpsSample(double Distance, double UtmX, double UtmY);
}
