namespace TEMImage.Features.LupusInversion.Domain.Entities;

/// <summary>
/// Data fit for a computed model.
/// Mirrors one row of the <c>data_fit</c> payload returned by transform-api.
/// </summary>
/// <param name="ModelId">Model ID for which data fit was calculated.</param>
/// <param name="DataFit">Percent of models whose datasets all fit the measured data within error bounds.</param>
/// <param name="Datasets">Per-dataset breakdown of fit and misfit counts.</param>
public sealed record ModelDataFit(
    long                       ModelId,
    double                     DataFit,
    IReadOnlyList<OutputDataset> Datasets);
