using TEMImage.Features.GateProcessing.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.GateProcessing.Domain.Interfaces;

/// <summary>
/// Infrastructure port for gate-level filtering and sign processing.
/// </summary>
public interface IGateProcessingRepository
{
    /// <summary>
    /// Toggles the sign of every gate in the explicit selection targets.
    /// Gates not listed are not touched.
    /// </summary>
    Task<GateProcessingOutcome> FlipSignAsync(
        int projectId,
        IReadOnlyCollection<GateMutationTarget> targets,
        bool expandToSibling,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Toggles the sign of every gate across the whole data set for the given
    /// line numbers, scoped to the specified measurement moments and source.
    /// </summary>
    Task<GateProcessingOutcome> FlipSignByLineAsync(
        int projectId,
        IReadOnlyList<int> lineNumbers,
        MomentFilter moments,
        SourceType source,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Toggles the sign of every gate within the given sections, scoped to the
    /// specified measurement moments and source.
    /// </summary>
    Task<GateProcessingOutcome> FlipSignBySectionAsync(
        int projectId,
        IReadOnlyList<PlotSection> sections,
        MomentFilter moments,
        SourceType source,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves the given gate indices into station gate selections for every
    /// in-scope line.
    /// </summary>
    Task<IReadOnlyList<StationGateSelection>> GetStationGatesByLineAsync(
        int projectId,
        IReadOnlyList<int> lineNumbers,
        MomentFilter moments,
        IReadOnlyList<int> gates,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves the given gate indices into station gate selections for every
    /// station enclosed by the given sections.
    /// </summary>
    Task<IReadOnlyList<StationGateSelection>> GetStationGatesBySectionAsync(
        int projectId,
        IReadOnlyList<PlotSection> sections,
        MomentFilter moments,
        IReadOnlyList<int> gates,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the gate summary for the whole project.
    /// </summary>
    Task<ProjectGateSummary> GetGateSummaryAsync(
        int projectId,
        CancellationToken cancellationToken = default);
}
