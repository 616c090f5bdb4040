/*
 * Holds one GPS fix: a position with altitude and its time.
 */
namespace TEMImage.Features.FileImport.Domain.Entities;

public class Gps
{
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double Altitude { get; set; }
    public DateTime Time { get; set; }
}
