/*
 * Holds the model plot's display options and raises SettingsChanged whenever a setter actually
 * changes a value. Only the color scale bounds, flip flag and selected color map are loaded from
 * and written back to the persisted ModelPlotDisplaySettings. Bar width, lines, display mode,
 * discrete bands and axis limits live only in this instance. Persistence is skipped while the
 * color scale range is invalid, but the event still fires.
 */
using TEMImage.Features.ModelPlot.Domain.Interfaces;
using TEMImage.Features.ModelPlot.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Contracts.ModelPlot;
using TEMImage.Shared.Types;

namespace TEMImage.Features.ModelPlot.Service;

public sealed class ModelPlotDisplayContractAdapter : IModelPlotDisplaySettingsContract, IModelPlotDisplaySettingsPort
{
    private readonly ISetting<ModelPlotDisplaySettings> _displaySettings;

    public event Action? SettingsChanged;

    /// <summary>
    /// Fallback range kept when the stored bounds fail IsValidColorScaleRange.
    /// </summary>
    private double _colorScaleMin = 1;
    private double _colorScaleMax = 1000;
    private bool _isColorMapFlipped;
    private bool _useDiscreteColorBands;
    private ColorMapKind _selectedColorMap;
    /// <summary>
    /// Holds only positive widths or null; see the BarWidth setter.
    /// </summary>
    private double? _barWidth;
    private double _defaultBarWidth = 10;
    private bool _showDataFitLine;
    private bool _showDoiLine;
    private ModelDisplayMode _displayMode = ModelDisplayMode.Bar1D;
    private double? _leftYAxisMin;
    private double? _leftYAxisMax;
    private double? _rightYAxisMin;
    private double? _rightYAxisMax;

    public ModelPlotDisplayContractAdapter(ISetting<ModelPlotDisplaySettings> displaySettings)
    {
        _displaySettings = displaySettings;

        var settingsValue = displaySettings.Value;
        // Stored bounds are taken only as a pair: if either makes the range invalid, both defaults
        // of 1 and 1000 remain.
        if (IsValidColorScaleRange(settingsValue.ColorScaleMin, settingsValue.ColorScaleMax))
        {
            _colorScaleMin = settingsValue.ColorScaleMin;
            _colorScaleMax = settingsValue.ColorScaleMax;
        }
        _isColorMapFlipped = settingsValue.IsColorMapFlipped;
        // A stored color map value outside the defined enum members falls back to the enum's
        // default value.
        _selectedColorMap = Enum.IsDefined(settingsValue.SelectedColorMap)
            ? (ColorMapKind)settingsValue.SelectedColorMap
            : default;
    }

    public double ColorScaleMin
    {
        get => _colorScaleMin;
        set
        {
            // double.Equals treats NaN as equal to NaN, so assigning NaN again is ignored too.
            if (value.Equals(_colorScaleMin)) return;
            _colorScaleMin = value;
            // Persisting before raising the event means the stored setting already holds the new
            // value, when the range is valid, by the time subscribers run.
            PersistDisplaySettings();
            OnSettingChanged();
        }
    }

    public double ColorScaleMax
    {
        get => _colorScaleMax;
        set
        {
            if (value.Equals(_colorScaleMax)) return;
            _colorScaleMax = value;
            PersistDisplaySettings();
            OnSettingChanged();
        }
    }

    public bool IsColorMapFlipped
    {
        get => _isColorMapFlipped;
        set
        {
            if (value == _isColorMapFlipped) return;
            _isColorMapFlipped = value;
            PersistDisplaySettings();
            OnSettingChanged();
        }
    }

    public bool UseDiscreteColorBands
    {
        get => _useDiscreteColorBands;
        set
        {
            if (value == _useDiscreteColorBands) return;
            _useDiscreteColorBands = value;
            // Not persisted, unlike the color map settings.
            OnSettingChanged();
        }
    }

    public ColorMapKind SelectedColorMap
    {
        get => _selectedColorMap;
        set
        {
            if (value == _selectedColorMap) return;
            _selectedColorMap = value;
            PersistDisplaySettings();
            OnSettingChanged();
        }
    }

    public double? BarWidth
    {
        get => _barWidth;
        set
        {
            // Null, zero, negative and NaN widths all become null; for example, assigning 0 while
            // the width is already null changes nothing and raises no event.
            var normalizedValue = value is { } width && width > 0 ? value : null;
            if (normalizedValue == _barWidth) return;
            _barWidth = normalizedValue;
            OnSettingChanged();
        }
    }

    public double DefaultBarWidth
    {
        get => _defaultBarWidth;
        set
        {
            if (value.Equals(_defaultBarWidth)) return;
            _defaultBarWidth = value;
            OnSettingChanged();
        }
    }

    public bool ShowDataFitLine
    {
        get => _showDataFitLine;
        set
        {
            if (value == _showDataFitLine) return;
            _showDataFitLine = value;
            OnSettingChanged();
        }
    }

    public bool ShowDoiLine
    {
        get => _showDoiLine;
        set
        {
            if (value == _showDoiLine) return;
            _showDoiLine = value;
            OnSettingChanged();
        }
    }

    public ModelDisplayMode DisplayMode
    {
        get => _displayMode;
        set
        {
            if (value == _displayMode) return;
            _displayMode = value;
            OnSettingChanged();
        }
    }

    public double? LeftYAxisMin
    {
        get => _leftYAxisMin;
        set
        {
            // Nullable.Equals counts two nulls as equal, so clearing an already cleared limit
            // raises no event.
            if (Nullable.Equals(value, _leftYAxisMin)) return;
            _leftYAxisMin = value;
            OnSettingChanged();
        }
    }

    public double? LeftYAxisMax
    {
        get => _leftYAxisMax;
        set
        {
            if (Nullable.Equals(value, _leftYAxisMax)) return;
            _leftYAxisMax = value;
            OnSettingChanged();
        }
    }

    public double? RightYAxisMin
    {
        get => _rightYAxisMin;
        set
        {
            if (Nullable.Equals(value, _rightYAxisMin)) return;
            _rightYAxisMin = value;
            OnSettingChanged();
        }
    }

    public double? RightYAxisMax
    {
        get => _rightYAxisMax;
        set
        {
            if (Nullable.Equals(value, _rightYAxisMax)) return;
            _rightYAxisMax = value;
            OnSettingChanged();
        }
    }

    private void OnSettingChanged() => SettingsChanged?.Invoke();

    private void PersistDisplaySettings()
    {
        // Example: setting ColorScaleMin to 500 while the max is 100 saves nothing; once
        // ColorScaleMax becomes 1000, that call saves both bounds together with the flip flag and
        // color map.
        if (!IsValidColorScaleRange(_colorScaleMin, _colorScaleMax)) return;

        // The settings object is read, changed in four fields and written back, so its other
        // fields keep the values that were read.
        var currentSettings = _displaySettings.Value;
        currentSettings.ColorScaleMin = _colorScaleMin;
        currentSettings.ColorScaleMax = _colorScaleMax;
        currentSettings.IsColorMapFlipped = _isColorMapFlipped;
        currentSettings.SelectedColorMap = _selectedColorMap;
        _displaySettings.Value = currentSettings;
    }

    private static bool IsValidColorScaleRange(double min, double max)
    {
        // Valid means both are finite, min is strictly positive and max is strictly above min: (1,
        // 1000) passes, while (0, 10), (5, 5) and (1, infinity) fail.
        return double.IsFinite(min) && double.IsFinite(max) && min > 0 && max > min;
    }
}
