namespace TEMImage.Shared.Contracts.LineIntervals;

/// <summary>
/// One line of a line file: its number and the time span it was measured in.
/// </summary>
public sealed record ParsedLineInterval(DateTime StartTime, DateTime EndTime, int LineNumber);
