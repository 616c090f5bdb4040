namespace TEMImage.Shared.UI.Plot.ModelPlot.Enums;

/// <summary>Vertical axis of the model plot.</summary>
public enum ModelVerticalMode
{
    Depth = 0,
    Elevation = 1,
}
