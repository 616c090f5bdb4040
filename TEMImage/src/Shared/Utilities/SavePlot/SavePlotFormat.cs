namespace TEMImage.Shared.Utilities.SavePlot;

/// <summary>The file formats a plot is saved in.</summary>
public enum SavePlotFormat
{
    Tiff,
    Png,
    Svg,
}
