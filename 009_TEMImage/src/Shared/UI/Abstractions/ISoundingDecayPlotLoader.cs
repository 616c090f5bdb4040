namespace TEMImage.Shared.UI.Abstractions;

/// <summary>Loads soundings into an embedded decay plot.</summary>
public interface ISoundingDecayPlotLoader
{
}
