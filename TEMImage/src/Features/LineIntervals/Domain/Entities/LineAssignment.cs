namespace TEMImage.Features.LineIntervals.Domain.Entities;

/// <summary>A row carrying a concrete line number, prepared for persistence.</summary>
public sealed record LineAssignment(
    long RowId,
    long LineId,
    int LineNumber,
    double LineProfileCoordinate);
