/*
 * Per-dataset result holding input dB/dt, standard deviations, gate open and close times and the
 * forward response, tagged with station and moment type.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Domain.Entities;

public class OutputDataset
{
    [JsonPropertyName("dBdt_Inp")]
    public required IReadOnlyList<double> DBdtInput { get; init; }

    [JsonPropertyName("Std_Inp")]
    public required IReadOnlyList<double> StdInput { get; init; }

    [JsonPropertyName("Time_Open")]
    public required IReadOnlyList<double> TimeOpen { get; init; }

    [JsonPropertyName("Time_Close")]
    public required IReadOnlyList<double> TimeClose { get; init; }

    [JsonPropertyName("dBdt_Fwr")]
    public required IReadOnlyList<double> Forward { get; init; }

    /// <summary>
    /// StationId and MomentType have no JSON attribute and bind under their own names.
    /// </summary>
    public long StationId { get; init; }

    public MomentType MomentType { get; init; }
}
