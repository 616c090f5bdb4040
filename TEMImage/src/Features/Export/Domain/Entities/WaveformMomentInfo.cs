/*
 * One moment's Waveform and Time arrays, both set at initialization.
 */
namespace TEMImage.Features.Export.Domain.Entities;

public record WaveformMomentInfo
{
    public required double[] Waveform { get; set; }
    public required double[] Time { get; set; }
}
