namespace TEMImage.Features.LupusInversion.Domain.Entities;

/// <summary>
/// Transmitter waveform for one moment.
/// </summary>
public sealed record Waveform
{
    /// <summary>
    /// Time samples of the waveform, in seconds.
    /// </summary>
    public required ICollection<double> Time { get; init; }

    /// <summary>
    /// Current amplitude of the transmitted waveform.
    /// </summary>
    public required ICollection<double> Amplitude { get; init; }

    /// <summary>
    /// Period of the transmitted waveform, in seconds.
    /// </summary>
    public double PeriodTime { get; init; }
}
