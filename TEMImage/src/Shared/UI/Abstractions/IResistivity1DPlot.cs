namespace TEMImage.Shared.UI.Abstractions;

/// <summary>A 1D resistivity model plot.</summary>
public interface IResistivity1DPlot
{
}
