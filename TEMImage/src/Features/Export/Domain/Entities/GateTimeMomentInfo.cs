/*
 * Holds the gate open, center and close times for one moment as three required arrays.
 */
namespace TEMImage.Features.Export.Domain.Entities
{
    public record GateTimeMomentInfo
    {
        public required double[] GateOpenTime { get; set; }
        public required double[] GateCenterTime { get; set; }
        public required double[] GateCloseTime { get; set; }
    }
}
