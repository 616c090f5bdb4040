/*
 * Profile records: a summary with sort order and optional ARGB line colour, and a named line
 * holding latitude–longitude points.
 */
namespace TEMImage.Shared.Contracts.ProfilePlot;

public sealed record ProfileSummaryDto(
    long Id,
    long InversionRunId,
    string Name,
    int SortOrder = 0,
    int? LineColorArgb = null);

public sealed record ProfilePointDto(
    double Latitude,
    double Longitude);

public sealed record ProfileLineDto(
    long Id,
    string Name,
    IReadOnlyList<ProfilePointDto> Points,
    int? LineColorArgb = null);
