/*
 * Changes the filtering state of chosen gate indices, scoped either by line numbers or by plot
 * sections. Both scopes also take a moment filter and a source type. The disable flag sets the
 * direction of the change, and each call reports a GateProcessingOutcome.
 */
using TEMImage.Features.GateProcessing.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.GateProcessing.Domain.UseCases.Interfaces;

public interface ISetGateFilteringUseCase
{
    Task<GateProcessingOutcome> SetByLineAsync(
        int projectId,
        IReadOnlyList<int> lineNumbers,
        MomentFilter moments,
        SourceType source,
        IReadOnlyList<int> gates,
        bool disable,
        CancellationToken cancellationToken = default);

    Task<GateProcessingOutcome> SetBySectionAsync(
        int projectId,
        IReadOnlyList<PlotSection> sections,
        MomentFilter moments,
        SourceType source,
        IReadOnlyList<int> gates,
        bool disable,
        CancellationToken cancellationToken = default);
}
