namespace TEMImage.Features.Projects.Domain.ValueObjects;

/// <summary>
/// The state of one inversion job at one moment, for the jobs list. JobHandle tells the jobs
/// apart.
/// </summary>
public sealed record InversionJobSnapshot(
    object JobHandle,
    string ProjectName,
    string InversionName,
    string StatusText,
    string IterationText,
    double ProgressValue,
    double ProgressMaximum,
    bool IsIndeterminate);
