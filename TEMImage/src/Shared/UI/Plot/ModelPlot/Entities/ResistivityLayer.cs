/*
 * Mutable pair of a layer's resistivity and thickness, set through either constructor or the
 * properties.
 */
namespace TEMImage.Shared.UI.Plot.ModelPlot.Entities;

public sealed class ResistivityLayer
{
    public double Resistivity { get; set; }
    public double Thickness { get; set; }

    public ResistivityLayer() {}

    public ResistivityLayer(double resistivity, double thickness)
    {
        Resistivity = resistivity;
        Thickness = thickness;
    }
}
