namespace TEMImage.Shared.Types;

/// <summary>Vertical axis of the model plot.</summary>
public enum ModelVerticalMode
{
    Depth = 0,
    Elevation = 1,
}
