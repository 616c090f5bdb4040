using TEMImage.Features.GateProcessing.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.GateProcessing.Domain.UseCases.Interfaces;

/// <summary>
/// Toggles the processing sign (+/-) on the requested gates. The selection-scoped
/// variant operates on explicit targets; the other variants operate on the data set
/// constrained by line numbers or sections, moments and the source type.
/// </summary>
public interface IFlipGatesUseCase
{
    /// <summary>
    /// Flips only the given targets; expandToSibling is forwarded to the repository.
    /// </summary>
    Task<GateProcessingOutcome> FlipSelectionAsync(
        int projectId,
        IReadOnlyCollection<GateMutationTarget> targets,
        bool expandToSibling,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Flips every gate on the given lines, limited by moments and source.
    /// </summary>
    Task<GateProcessingOutcome> FlipByLineAsync(
        int projectId,
        IReadOnlyList<int> lineNumbers,
        MomentFilter moments,
        SourceType source,
        CancellationToken cancellationToken = default);

    Task<GateProcessingOutcome> FlipBySectionAsync(
        int projectId,
        IReadOnlyList<PlotSection> sections,
        MomentFilter moments,
        SourceType source,
        CancellationToken cancellationToken = default);
}
