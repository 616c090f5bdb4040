namespace TEMImage.Features.LineIntervals.Domain.Entities;

/// <summary>A per-row line number computed for a configuration's mode.</summary>
public sealed record AssignedLine(long LineId, int LineNumber, LineInterval Interval);
