/*
 * Plain data holder with no behaviour, grouping acquisition settings per transmitter moment: gate
 * open and close times, waveform samples, period, current and gate shape for high and low moments,
 * plus coil positions, loop size, filter cutoffs and loop area. Callers must set every required
 * list and array when constructing it.
 */
using System.Collections.Generic;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Domain.Entities;

public class Protocol
{
    public InstrumentType InstrumentType { get; set; }

    public required List<double> HighMomentGateOpenTimes { get; init; }
    public required List<double> HighMomentGateCloseTimes { get; init; }

    public required List<double> LowMomentGateOpenTimes { get; init; }
    public required List<double> LowMomentGateCloseTimes { get; init; }

    /// <summary>
    /// Unlike the required open and close lists, the center-time lists default to empty, so an
    /// instance can be built without them.
    /// </summary>
    public List<double> HighMomentGateCenterTimes { get; init; } = new();
    public List<double> LowMomentGateCenterTimes { get; init; } = new();

    public double UniStd { get; set; }

    public required List<double> HighMomentWaveformTime { get; init; }
    public required List<double> LowMomentWaveformTime { get; init; }
    public required List<double> HighMomentWaveformAmplitude { get; init; }
    public required List<double> LowMomentWaveformAmplitude { get; init; }

    public double HighMomentPeriodTime { get; init; }
    public double LowMomentPeriodTime { get; init; }

    /// <summary>
    /// Array lengths are not checked here; the trailing comments give the expected element order.
    /// </summary>
    public required double[] RxCoilPosition { get; init; } // [x, y, z] in meters
    public required double[] TxCoilPosition { get; init; } // [x, y, z] in meters

    public required double[] TxXYLength { get; init; } // [x, y] in meters
    public required double[] FilterCutOffs { get; init; }
    public double HighMomentCurrent { get; init; }
    public double LowMomentCurrent { get; init; }
    public int GateShapeChannelA { get; init; }
    public int GateShapeChannelB { get; init; }

    public double GateShapeChannelAParameter1 { get; init; } // for GateShape describing rate of exponential decay.
    public double GateShapeChannelBParameter1 { get; init; }

    public double TxCoilArea { get; init; } // [m^2]
}
