namespace TEMImage.Shared.UI.Abstractions;

/// <summary>A model plot whose context menu acts on the station under the pointer.</summary>
public interface IModelPlotContextStationTarget
{
    void SetContextStationAtProfileCoordinate(double profileCoordinate);
}
