namespace TEMImage.Features.DataPlot.Domain.Entities;

/// <summary>How a drag on the data plot selects points: a rectangle, or an interval along the x-axis.</summary>
public enum DataSelectionMode
{
    Rectangle,
    Interval,
}
