using System.Collections.Generic;
using System.Linq;

namespace TEMImage.Shared.UI.Plot.ModelPlot.Entities;

/** Splits a station's layer list into the resistivity and thickness arrays
 * a heatmap point carries. A final layer without a finite thickness
 * (Thickness <= 0) is the half-space: it keeps its resistivity but gets no
 * thickness entry. */
public static class HalfSpaceLayers
{
    /// <summary>
    /// One entry per layer, half-space included, so this array can be one longer than the thickness
    /// array built from the same list.
    /// </summary>
    public static double[] ToResistivities(IReadOnlyList<ResistivityLayer> layers)
        => layers.Select(l => l.Resistivity).ToArray();

    /// <summary>
    /// Only the last layer is checked. Example: thicknesses 10, 20, 0 give [10, 20] beside three
    /// resistivities. A non-positive thickness earlier in the list is copied unchanged, and an
    /// empty list gives an empty array.
    /// </summary>
    public static double[] ToThicknesses(IReadOnlyList<ResistivityLayer> layers)
    {
        int count = layers.Count;
        if (count > 0 && layers[count - 1].Thickness <= 0)
            count--;

        double[] thicknesses = new double[count];
        for (int i = 0; i < count; i++) {
            thicknesses[i] = layers[i].Thickness;
        }
        return thicknesses;
    }
}
