namespace TEMImage.Shared.Contracts.BooleanFiltering;

/// <summary>
/// Cross-feature interface that allows other features (e.g. DataImport) to trigger
/// boolean filtering types 3 and 5 (2D and 3D post-stacking filters) without
/// depending on the concrete filtering use cases.
/// </summary>
public interface IPostStackingFilterContract
{
    /// <summary>
    /// Executes post-stacking boolean filtering (types 3 and 5) for the given circuit,
    /// using pre-computed 2D and 3D survival reasons (the BooleanFilteringService path).
    /// </summary>
    Task RunPostStackingFilter(long projectId, StationFilterDto filterReasons, bool isHighMoment, CancellationToken ct = default);
}
