/*
 * Holds gate open and close times for the low and high moments. ShowSoundingPlotUseCase averages
 * each open/close pair at the same index into a gate-center time.
 */
using System.Collections.Generic;

namespace TEMImage.Features.SoundingPlot.Domain.Entities;

public sealed class ProtocolTiming
{
    public IReadOnlyList<double> LowMomentGateOpenTimes { get; }
    public IReadOnlyList<double> LowMomentGateCloseTimes { get; }
    public IReadOnlyList<double> HighMomentGateOpenTimes { get; }
    public IReadOnlyList<double> HighMomentGateCloseTimes { get; }

    /// <summary>
    /// The lists are stored as given, with no length check; gate-time computation uses only as many
    /// entries as the shorter list of each open/close pair.
    /// </summary>
    public ProtocolTiming(IReadOnlyList<double> lmOpen, IReadOnlyList<double> lmClose, IReadOnlyList<double> hmOpen, IReadOnlyList<double> hmClose)
    {
        LowMomentGateOpenTimes = lmOpen;
        LowMomentGateCloseTimes = lmClose;
        HighMomentGateOpenTimes = hmOpen;
        HighMomentGateCloseTimes = hmClose;
    }
}
