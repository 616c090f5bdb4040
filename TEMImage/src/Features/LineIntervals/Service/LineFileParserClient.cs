/*
 * Turns parsed line-file rows from the shared contract into domain line intervals, copying start
 * time, end time and line number.
 */
using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Shared.Contracts.LineIntervals;

namespace TEMImage.Features.LineIntervals.Service;

public sealed class LineFileParserClient : ILineFileParser
{
    private readonly IParseLineFileContract _contract;

    public LineFileParserClient(IParseLineFileContract contract) => _contract = contract;

    /// <summary>
    /// ToList copies the mapped rows into a new list once the await completes.
    /// </summary>
    public async Task<IReadOnlyList<LineInterval>> ParseAsync(string path, CancellationToken ct = default)
        => (await _contract.ParseAsync(path, ct))
            .Select(p => new LineInterval(p.StartTime, p.EndTime, p.LineNumber))
            .ToList();
}
