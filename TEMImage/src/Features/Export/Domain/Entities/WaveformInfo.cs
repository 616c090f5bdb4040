/*
 * Pairs waveform data for the low and high moments; both required.
 */
namespace TEMImage.Features.Export.Domain.Entities;

public record WaveformInfo
{
    public required WaveformMomentInfo LowMoment { get; set; }
    public required WaveformMomentInfo HighMoment { get; set; }
}
