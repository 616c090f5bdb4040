/*
 * Computes line intervals for a project by picking the algorithm through a LineDivisionMethod and
 * passing it the settings.
 */
using TEMImage.Features.LineIntervals.Domain;
using TEMImage.Features.LineIntervals.Domain.Entities;

namespace TEMImage.Features.LineIntervals.Domain.UseCases.Interfaces;

public interface IPreviewLineDivisionUseCase
{
    Task<IReadOnlyList<LineInterval>> ExecuteAsync(
        long projectId,
        LineDivisionMethod method,
        LineDivisionSettings settings,
        CancellationToken ct = default);
}
