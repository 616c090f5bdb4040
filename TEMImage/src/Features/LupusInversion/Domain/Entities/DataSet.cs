using System.Text.Json.Serialization;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Domain.Entities;

/// <summary>
/// Standard data required to invert or forward model a TEM sounding with a layered earth model.
/// </summary>
public sealed record DataSet
{
    /// <summary>Relative single-timegate data. Positive values for dBz/dt and negative values for Bz.</summary>
    [JsonPropertyName("dBdt_Inp")]
    public required IReadOnlyList<double> DBdtInput { get; init; }

    /// <summary>Standard deviation of the single-timegate data.</summary>
    [JsonPropertyName("Std_Inp")]
    public required IReadOnlyList<double> StdInput { get; init; }

    /// <summary>Start time of each timegate in seconds from half-way tx current shut-off.</summary>
    [JsonPropertyName("Time_Open")]
    public required IReadOnlyList<double> TimeOpen { get; init; }

    /// <summary>End time of each timegate in seconds from half-way tx current shut-off.</summary>
    [JsonPropertyName("Time_Close")]
    public required IReadOnlyList<double> TimeClose { get; init; }

    /// <summary>Receiver response type.</summary>
    public int ResponseType { get; init; }

    /// <summary>Gate shape.</summary>
    public int GateShape { get; init; }

    /// <summary>Parameter related to GateShape.</summary>
    public double GateShapePar1 { get; init; }

    /// <summary>Low-pass filter used on the timegates.</summary>
    [JsonPropertyName("LP_Filter")]
    public required LpFilter LowPassFilter { get; init; }

    /// <summary>Waveform of the transmit current as a function of time.</summary>
    public required Waveform Waveform { get; init; }

    /// <summary>Geometry for Tx and rx loops or grounded wires.</summary>
    [JsonPropertyName("RxTxGeo")]
    public required RxTxGeometry Geometry { get; init; }

    /// <summary>Defines the measured or defined x-directed horizontal loop, z-directed vertical loop, or multi-axis rotations.</summary>
    public required MomentType MomentType { get; init; }

    /// <summary>The unique Station ID.</summary>
    public long StationId { get; init; }
}
