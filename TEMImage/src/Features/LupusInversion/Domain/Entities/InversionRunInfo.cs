namespace TEMImage.Features.LupusInversion.Domain.Entities;

using System;

/// <summary>
/// Inversion job data. Used in .InvertTEM to download from server, resulting in inversions_clientpull.txt.
/// Corresponds to database fields for inversion_jobs and inversion_runs.
/// </summary>
public sealed record InversionRunInfo(
    long InversionRunId,
    long ProjectId,
    string InversionRunName,
    DateTime CreatedAt,
    byte[] InversionInput,
    byte[] InversionLog,
    DateTime? FinishedAt = null);
