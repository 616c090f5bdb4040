/*
 * Validates gate sign-flip requests and forwards them to the repository, which performs the flip
 * and reports what changed. Each of the three entry points throws on a non-positive project id. A
 * null or empty selection is treated as a no-op that returns the empty outcome without touching
 * the repository.
 */
using TEMImage.Features.GateProcessing.Domain.Entities;
using TEMImage.Features.GateProcessing.Domain.Interfaces;
using TEMImage.Features.GateProcessing.Domain.UseCases.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.GateProcessing.Domain.UseCases.Implementations;

public sealed class FlipGatesUseCase : IFlipGatesUseCase
{
    private readonly IGateProcessingRepository _repository;

    public FlipGatesUseCase(IGateProcessingRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    /// <summary>
    /// Flips an explicit set of points. expandToSibling is passed through unchanged, so the
    /// repository alone decides what it does.
    /// </summary>
    public Task<GateProcessingOutcome> FlipSelectionAsync(int projectId, IReadOnlyCollection<GateMutationTarget> targets, bool expandToSibling, CancellationToken cancellationToken = default)
    {
        if (projectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(projectId));
        // An empty selection yields an already-completed task, so callers can await it the same
        // way as a repository call.
        if (targets == null || targets.Count == 0)
            return Task.FromResult(GateProcessingOutcome.Empty);

        return _repository.FlipSignAsync(projectId, targets, expandToSibling, cancellationToken);
    }

    /// <summary>
    /// The moments and source filters are not checked here; they go straight to the repository to
    /// narrow the rows it flips.
    /// </summary>
    public Task<GateProcessingOutcome> FlipByLineAsync(int projectId, IReadOnlyList<int> lineNumbers, MomentFilter moments, SourceType source, CancellationToken cancellationToken = default)
    {
        if (projectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(projectId));
        if (lineNumbers == null || lineNumbers.Count == 0)
            return Task.FromResult(GateProcessingOutcome.Empty);

        return _repository.FlipSignByLineAsync(projectId, lineNumbers, moments, source, cancellationToken);
    }

    public Task<GateProcessingOutcome> FlipBySectionAsync(int projectId, IReadOnlyList<PlotSection> sections, MomentFilter moments, SourceType source, CancellationToken cancellationToken = default)
    {
        if (projectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(projectId));
        if (sections == null || sections.Count == 0)
            return Task.FromResult(GateProcessingOutcome.Empty);

        return _repository.FlipSignBySectionAsync(projectId, sections, moments, source, cancellationToken);
    }
}
