/*
 * Parses the line file at a path into line intervals asynchronously.
 */
using TEMImage.Features.LineIntervals.Domain.Entities;

namespace TEMImage.Features.LineIntervals.Domain.Interfaces;

public interface ILineFileParser
{
    Task<IReadOnlyList<LineInterval>> ParseAsync(string path, CancellationToken ct = default);
}
