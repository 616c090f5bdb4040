using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.ModelPlot;

/// <summary>
/// Shared settings bus for the Model Plot (resistivity cross-section) display.
/// Writers: ModelPlotViewModel.SaveToAppSettings, ModelPlotDisplaySettingsBar, ModelPlotPlugin.OnSettingsChanged.
/// Readers: ModelPlotPlugin (DataFit line, DOI line, colormap rendering).
///
/// Note: colormap BOUNDS (Min/Max) live on ModelPlotSliceData, not here. They are stored
/// per-model in the ModelPlot table, so overriding them requires a re-render of the
/// individual slice. See: ModelPlotViewModel.AppSettingsWritebackColorMapLimits.
/// </summary>
public interface IModelPlotDisplaySettingsContract
{
    /// <summary>
    /// Global scale values; per-model colormap bounds live on the slice data, as noted above.
    /// </summary>
    double ColorScaleMin { get; set; }
    double ColorScaleMax { get; set; }

    bool IsColorMapFlipped { get; set; }
    bool UseDiscreteColorBands { get; set; }
    ColorMapKind SelectedColorMap { get; set; }

    /// <summary>
    /// A null BarWidth falls back to DefaultBarWidth.
    /// </summary>
    double? BarWidth { get; set; }
    double DefaultBarWidth { get; set; }

    bool ShowDataFitLine { get; set; }
    bool ShowDoiLine { get; set; }

    ModelDisplayMode DisplayMode { get; set; }

    /// <summary>
    /// Null axis limits mean the axis is not pinned.
    /// </summary>
    double? LeftYAxisMin { get; set; }
    double? LeftYAxisMax { get; set; }

    double? RightYAxisMin { get; set; }
    double? RightYAxisMax { get; set; }

    /// <summary>
    /// Raised after any setting changes; readers re-render on it.
    /// </summary>
    event Action? SettingsChanged;
}
