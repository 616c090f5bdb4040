using TEMImage.Shared.Types;

namespace TEMImage.Features.ModelPlot.Domain.Interfaces;

/// <summary>
/// Shared display settings for the model plot; every property write must be followed by
/// SettingsChanged.
/// </summary>
public interface IModelPlotDisplaySettingsPort
{
	/// <summary>Minimum value in the color scale range.</summary>
	double ColorScaleMin { get; set; }

	/// <summary>Maximum value in the color scale range.</summary>
	double ColorScaleMax { get; set; }

	/// <summary>Whether the color map should be flipped (reversed).</summary>
	bool IsColorMapFlipped { get; set; }

	/// <summary>When true, renders discrete bands instead of a continuous gradient.</summary>
	bool UseDiscreteColorBands { get; set; }

	/// <summary>Currently selected color map.</summary>
	ColorMapKind SelectedColorMap { get; set; }

	/// <summary>User-specified bar width. Null means auto-calculate from profile distances.</summary>
	double? BarWidth { get; set; }

	/// <summary>Auto-calculated bar width (density-based). Displayed in the "Default" field.</summary>
	double DefaultBarWidth { get; set; }

	/// <summary>Whether the data fit RMS line is shown on cuts and profile plots.</summary>
	bool ShowDataFitLine { get; set; }

	/// <summary>Whether the depth of investigation (DOI) line is shown on cuts plots.</summary>
	bool ShowDoiLine { get; set; }

	/// <summary>Whether the model plot renders a 2D cross-section or 1D vertical profile.</summary>
	ModelDisplayMode DisplayMode { get; set; }

	/// <summary>
	/// Raised after any display setting is committed. The event doesn't say which
	/// fields changed — subscribers re-apply everything on each commit.
	/// </summary>
	event Action? SettingsChanged;
}
