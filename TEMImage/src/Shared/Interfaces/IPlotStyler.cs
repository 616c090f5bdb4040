using OxyPlot;

namespace TEMImage.Shared.Interfaces;

/// <summary>Gives a plot model the theme's look.</summary>
public interface IPlotStyler
{
    void ApplyStyling(PlotModel model, bool runOnUiThread = false);
}
