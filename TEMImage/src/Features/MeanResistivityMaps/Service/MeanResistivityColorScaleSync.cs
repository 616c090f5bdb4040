/*
 * Forwards display-setting and model-unit changes to the coordinator as a single color-scale
 * notification. The constructor snapshots the current range, color map and flip state, so later
 * SettingsChanged events pass through only when one of those four values has changed. Dispose
 * detaches the settings handler and ends the unit subscription.
 */
using TEMImage.Features.MeanResistivityMaps.Service.Interfaces;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Contracts.ModelPlot;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Features.MeanResistivityMaps.Service;

/// <summary>
/// Keeps the mean-resistivity raster colour scale in sync with user settings and unit configuration.
/// </summary>
public sealed class MeanResistivityColorScaleSync : IDisposable
{
    private readonly IMeanResistivityMapsCoordinator _coordinator;
    private readonly IModelPlotDisplaySettingsContract _display;
    private readonly IDisposable _modelUnitSubscription;
    private double _lastColorScaleMin;
    private double _lastColorScaleMax;
    private ColorMapKind _lastSelectedColorMap;
    private bool _lastIsColorMapFlipped;

    public MeanResistivityColorScaleSync(
        IMeanResistivityMapsCoordinator coordinator,
        IModelPlotDisplaySettingsContract display,
        ISettingReader<ModelUnitSettings> modelUnitSettings)
    {
        _coordinator = coordinator;
        _display = display;
        _lastColorScaleMin = _display.ColorScaleMin;
        _lastColorScaleMax = _display.ColorScaleMax;
        _lastSelectedColorMap = _display.SelectedColorMap;
        _lastIsColorMapFlipped = _display.IsColorMapFlipped;
        _display.SettingsChanged += OnDisplaySettingsChanged;
        _modelUnitSubscription = modelUnitSettings.SubscribeModelUnitChanged(HandleModelUnitChanged);
    }

    private void OnDisplaySettingsChanged()
    {
        var min = _display.ColorScaleMin;
        var max = _display.ColorScaleMax;
        var colorMap = _display.SelectedColorMap;
        var flipped = _display.IsColorMapFlipped;

        // double.Equals treats NaN as equal to NaN, so a bound that stays NaN is not reported as
        // changed. With != it would count as a change on every event.
        var rangeChanged = !min.Equals(_lastColorScaleMin) || !max.Equals(_lastColorScaleMax);
        var mapChanged = colorMap != _lastSelectedColorMap || flipped != _lastIsColorMapFlipped;

        // The snapshot is refreshed before the notification, so the next event is compared against
        // these values.
        _lastColorScaleMin = min;
        _lastColorScaleMax = max;
        _lastSelectedColorMap = colorMap;
        _lastIsColorMapFlipped = flipped;

        if (rangeChanged || mapChanged)
        {
            _coordinator.NotifyColorScaleChanged();
        }
    }

    /// <summary>
    /// The unit is not part of the snapshot, so every unit change notifies the coordinator without
    /// any comparison.
    /// </summary>
    private void HandleModelUnitChanged(ModelUnit unit)
        => _coordinator.NotifyColorScaleChanged();

    public void Dispose()
    {
        _display.SettingsChanged -= OnDisplaySettingsChanged;
        _modelUnitSubscription.Dispose();
    }
}
