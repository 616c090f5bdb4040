/*
 * Describes one file: project id, required hash, name, raw bytes, and optional heights, heading,
 * position, line, station, notes and project name.
 */
namespace TEMImage.Features.FileImport.Domain.Entities;

public class StbFile
{
    public long ProjectId { get; init; }
    /// <summary>
    /// TxHeight, RxHeight and ProjectName remain settable after construction; the other properties
    /// are init-only.
    /// </summary>
    public double? TxHeight { get; set; }
    public double? RxHeight { get; set; }
    public required string Hash { get; init; }
    public string FileName { get; init; } = string.Empty;
    /// <summary>
    /// FileContents is an empty array unless the initializer supplies bytes.
    /// </summary>
    public byte[] FileContents { get; init; } = [];
    public double? Heading { get; init; }
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    public int? LineNumber { get; init; }
    public int? StationNumber { get; init; }
    public string? Notes { get; init; }
    public string? ProjectName { get; set; }
}
