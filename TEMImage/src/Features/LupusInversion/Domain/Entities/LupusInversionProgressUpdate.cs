namespace TEMImage.Features.LupusInversion.Domain.Entities;

/// <summary>
/// Represents a status update emitted by managed LupusInversion processing.
/// </summary>
/// <param name="Status">Current processing status.</param>
/// <param name="Iteration">Current inversion iteration.</param>
/// <param name="DataMisfit">Relative data misfit reported by the inversion run.</param>
/// <param name="IterationSeconds">Elapsed seconds for the reported inversion iteration.</param>
public sealed record LupusInversionProgressUpdate(
    ProgressStatus Status,
    int? Iteration = null,
    double? DataMisfit = null,
    double? IterationSeconds = null
);
