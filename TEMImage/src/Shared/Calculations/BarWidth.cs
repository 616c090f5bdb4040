/*
 * Picks a bar width for each instrument type: towed types scale with sounding distance (the
 * ceiling of 1.2 × distance, so 8.3 gives 10), and the rest use fixed widths. A zero-distance
 * probe tells which types need a distance.
 */
using System;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Calculations;

public static class BarWidth {
    public static double ComputeBarWidth(InstrumentType instrumentType, double soundingDistance) => instrumentType switch
    {
        InstrumentType.tTEM or InstrumentType.TEM2Go or InstrumentType.dTEM or InstrumentType.floatTEM
            => Math.Ceiling(soundingDistance * 1.2),
        InstrumentType.sTEM or InstrumentType.xTEM => 50,
        InstrumentType.sTEMp                       => 25,
        InstrumentType.Unknown                     => 50,
        _ => throw new ArgumentOutOfRangeException(nameof(instrumentType), instrumentType, null),
    };

    public static bool NeedsSoundingDistance(InstrumentType instrumentType) => ComputeBarWidth(instrumentType, 0) == 0;
}
