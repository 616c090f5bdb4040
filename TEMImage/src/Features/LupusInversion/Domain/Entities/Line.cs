namespace TEMImage.Features.LupusInversion.Domain.Entities;

/// <summary>
/// Read-only survey line model returned by the core library.
/// </summary>
public class Line
{
    /// <summary>
    /// Gets the unique identifier.
    /// </summary>
    public required long LineId { get; init; }

    /// <summary>
    /// Gets the line number as expected by the core library schema.
    /// </summary>
    public required int LineNumber { get; init; }

    /// <summary>
    /// Gets or sets the number of stations tied to the line.
    /// </summary>
    public int StationCount { get; set; }
}
