namespace TEMImage.Shared.Contracts.ManualFiltering;

/// <summary>
/// Both operations change the filtering flags and then reprocess the whole project.
/// </summary>
public interface IManualFilteringContract
{
    /// <summary>Enables manual filtering for the given gates and reprocesses the project.</summary>
    Task EnableAndReprocess(long projectId, IReadOnlyCollection<GateCollections> gateCollections, CancellationToken ct = default);

    /// <summary>Disables manual filtering for the given gates and reprocesses the project.</summary>
    Task DisableAndReprocess(long projectId, IReadOnlyCollection<GateCollections> gateCollections, CancellationToken ct = default);
}
