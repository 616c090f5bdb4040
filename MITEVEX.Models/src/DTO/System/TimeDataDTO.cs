namespace MITEVEX.Models.DTO.System;

/// <summary>
/// One time source and how far it is from the PC clock.
/// </summary>
public record TimeDataDTO
{
    public string Source { get; set; }
    public DateTime? ServerTimeUTC { get; set; }
    public DateTime? PCClockTimeUTC { get; set; }
    public long? OracleDeltaMilliseconds { get; set; }
    public long? TimestampDeltaMilliseconds { get; set; }
    public bool Valid { get; set; }
    /// <summary>
    /// Round trips of this source's time calls so far.
    /// </summary>
    public RttStats? RttStats { get; set; }
}
