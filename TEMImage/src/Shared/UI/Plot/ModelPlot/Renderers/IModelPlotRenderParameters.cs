namespace TEMImage.Shared.UI.Plot.ModelPlot.Renderers;

/// <summary>The display settings a model plot is rendered with.</summary>
public interface IModelPlotRenderParameters
{
}
