/*
 * Creates a named line configuration for a project from intervals, kind and origin, returning an
 * int.
 */
using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LineIntervals.Domain.UseCases.Interfaces;

public interface ICreateAndActivateLineConfigUseCase
{
    Task<int> ExecuteAsync(long projectId, string name, LineConfigKind kind,
        IReadOnlyList<LineInterval> intervals, LineOrigin origin, CancellationToken ct = default);
}
