/*
 * Pools apparent resistivities from all datasets' gates and returns their median.
 */
using System.Collections.Generic;
using System.Linq;
using TEMImage.Shared.Calculations;

namespace TEMImage.Features.LupusInversion.Domain.Entities;

public static class DataSetExtensions
{
    public static double MedianApparentResistivity(this IEnumerable<DataSet> datasets)
    {

        // Each gate time is the open/close midpoint, e.g. 1e-5 and 3e-5 give 2e-5.
        return
            Statistics.Median(datasets.SelectMany(d =>
                    ResistivityMath.ToApparentResistivity(d.TimeOpen.Zip(d.TimeClose).Select(t => (t.First + t.Second) / 2).ToList(),
                    d.DBdtInput))
                .ToList());
    }
}
