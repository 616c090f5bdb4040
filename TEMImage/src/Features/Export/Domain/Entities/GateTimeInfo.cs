/*
 * Pairs the gate timings for low and high moment, and initializers must set both.
 */
namespace TEMImage.Features.Export.Domain.Entities
{
    public record GateTimeInfo
    {
        public required GateTimeMomentInfo LowMoment { get; set; }
        public required GateTimeMomentInfo HighMoment { get; set; }
    }
}
