/*
 * Holds a station's line and station numbers, position, project name, heading and notes.
 */
namespace TEMImage.Features.FileImport.Domain.Entities;

public class StationFile
{
    public int LineNumber { get; set; }
    public int StationNumber { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }

    public string ProjectName { get; set; } = string.Empty;
    /// <summary>
    /// Heading starts at 999 rather than 0 when not assigned.
    /// </summary>
    public double Heading { get; set; } = 999;
    public string Notes { get; set; } = string.Empty;
}
