/*
 * Enables or disables chosen gates across whole lines or plot sections of a project. Each entry
 * point validates its input, then asks the repository to resolve the lines or sections into
 * station–gate selections. Those selections go to the filtering port, and the outcome is built
 * from them. Only the station stack source is accepted; any other source throws before the
 * repository is called.
 */
using TEMImage.Features.GateProcessing.Domain.Entities;
using TEMImage.Features.GateProcessing.Domain.Interfaces;
using TEMImage.Features.GateProcessing.Domain.UseCases.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.GateProcessing.Domain.UseCases.Implementations;

public sealed class SetGateFilteringUseCase : ISetGateFilteringUseCase
{
    private readonly IGateProcessingRepository _repository;
    private readonly IManualGateFilteringPort _filtering;

    public SetGateFilteringUseCase(IGateProcessingRepository repository, IManualGateFilteringPort filtering)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _filtering = filtering ?? throw new ArgumentNullException(nameof(filtering));
    }

    public async Task<GateProcessingOutcome> SetByLineAsync(int projectId, IReadOnlyList<int> lineNumbers, MomentFilter moments, SourceType source, IReadOnlyList<int>? gates, bool disable, CancellationToken cancellationToken = default)
    {
        if (projectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(projectId));
        if (lineNumbers == null || lineNumbers.Count == 0)
            return GateProcessingOutcome.Empty;
        // The source check runs after the empty-input return, so an empty line list with an
        // unsupported source still returns the empty outcome rather than throwing.
        EnsureStationStackSource(source);

        // A null gates list is passed to the repository as is; the provider's log message
        // describes null as all gates.
        var selections = await _repository.GetStationGatesByLineAsync(projectId, lineNumbers, moments, gates, cancellationToken);
        return await ApplyAsync(projectId, selections, disable, cancellationToken);
    }

    public async Task<GateProcessingOutcome> SetBySectionAsync(int projectId, IReadOnlyList<PlotSection> sections, MomentFilter moments, SourceType source, IReadOnlyList<int>? gates, bool disable, CancellationToken cancellationToken = default)
    {
        if (projectId <= 0)
            throw new ArgumentOutOfRangeException(nameof(projectId));
        if (sections == null || sections.Count == 0)
            return GateProcessingOutcome.Empty;
        EnsureStationStackSource(source);

        var selections = await _repository.GetStationGatesBySectionAsync(projectId, sections, moments, gates, cancellationToken);
        return await ApplyAsync(projectId, selections, disable, cancellationToken);
    }

    private async Task<GateProcessingOutcome> ApplyAsync(int projectId, IReadOnlyList<StationGateSelection> selections, bool disable, CancellationToken cancellationToken)
    {
        // When nothing is resolved, the filtering port is not called at all.
        if (selections.Count == 0)
            return GateProcessingOutcome.Empty;

        if (disable)
        {
            await _filtering.DisableAsync(projectId, selections, cancellationToken);
        }
        else
        {
            await _filtering.EnableAsync(projectId, selections, cancellationToken);
        }

        // Each affected station and moment appears once in the outcome. Raw data ids are always
        // empty, because only station stack sources get past the source check.
        return new GateProcessingOutcome(
            selections.Select(s => s.StationId).Distinct().ToArray(),
            Array.Empty<long>(),
            selections.Select(s => s.Moment).Distinct().ToArray());
    }

    private static void EnsureStationStackSource(SourceType source)
    {
        if (source != SourceType.StationStackData)
            throw new NotSupportedException("Bulk gate filtering supports station stacks only.");
    }
}
