using TEMImage.Shared.Types;

namespace TEMImage.Features.LineIntervals.Domain.Entities;

/// <summary>One line configuration with its line count, for pickers and overviews.</summary>
public sealed record LineConfigSummary(
    long ConfigId,
    long ProjectId,
    string Name,
    LineConfigKind Kind,
    bool IsActive,
    int SortOrder,
    int LineCount);
