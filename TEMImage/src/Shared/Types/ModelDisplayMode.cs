namespace TEMImage.Shared.Types;

/// <summary>How inverted models are drawn in the model plot.</summary>
public enum ModelDisplayMode
{
    None = 0,
    Bar1D = 1,
    Interpolated = 2,
    Both = 3,
}
