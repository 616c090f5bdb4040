namespace TEMImage.Features.Projects.Domain.Interfaces;

/// <summary>
/// Lightweight profile data carrier.
/// </summary>
public sealed record ProfileInfo(
    long Id,
    long InversionRunId,
    string Name,
    int SortOrder = 0,
    int? LineColorArgb = null);
