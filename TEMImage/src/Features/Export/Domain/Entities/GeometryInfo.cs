/*
 * Settable bag of loop position, area and turn count, plus an RxCoilX value.
 */
namespace TEMImage.Features.Export.Domain.Entities;

public class GeometryInfo
{
    public double LoopX { get; set; }
    public double LoopY { get; set; }
    public double LoopZ { get; set; }
    public double LoopArea { get; set; }
    public int LoopTurns { get; set; }
    public double RxCoilX { get; set; }
}
