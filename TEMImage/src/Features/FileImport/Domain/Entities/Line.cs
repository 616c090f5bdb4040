/*
 * Holds one line's identifier and number, the time span it covers, and the latitude and longitude
 * of its start and end.
 */
namespace TEMImage.Features.FileImport.Domain.Entities;

public class Line
{
    public long LineId { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    public int LineNumber { get; set; }
    public double StartLatitude { get; set; }
    public double StartLongitude { get; set; }
    public double EndLatitude { get; set; }
    public double EndLongitude { get; set; }
}
