using OxyPlot;

namespace TEMImage.Shared.UI.Abstractions;

/// <summary>The decay (sounding) plot embedded in another view.</summary>
public interface ISoundingDecayPlot
{
    PlotModel DecayPlotModel { get; }
}
