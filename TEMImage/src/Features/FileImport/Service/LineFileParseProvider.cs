/*
 * Exposes line file parsing through the shared line-interval contract. It runs the import use
 * case's validation synchronously and returns an already completed task.
 */
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Features.FileImport.Domain.UseCases.Interfaces;
using TEMImage.Shared.Contracts.LineIntervals;

namespace TEMImage.Features.FileImport.Service;

/// <summary>
/// FileImport-side provider for <see cref="IParseLineFileContract"/>. Wraps
/// <see cref="IImportLineFileUseCase.ValidateLineFile(string)"/> and maps the parsed lines to intervals.
/// </summary>
public sealed class LineFileParseProvider : IParseLineFileContract
{
    private readonly IImportLineFileUseCase _lineFiles;

    public LineFileParseProvider(IImportLineFileUseCase lineFiles)
    {
        _lineFiles = lineFiles;
    }

    public Task<IReadOnlyList<ParsedLineInterval>> ParseAsync(string path, CancellationToken ct = default)
    {
        var result = _lineFiles.ValidateLineFile(path);
        // A failed validation becomes an exception whose text joins all messages with semicolons.
        // A null message list leaves the reason empty.
        if (result.IsFailure)
        {
            throw new InvalidOperationException(
                $"The line file '{path}' could not be parsed: {string.Join("; ", result.Message ?? [])}");
        }

        // A null value yields an empty interval list. Each line keeps its start time, end time and
        // line number.
        IReadOnlyList<ParsedLineInterval> intervals = (result.Value ?? [])
            .Select(line => new ParsedLineInterval(line.StartTime, line.EndTime, line.LineNumber))
            .ToList();

        return Task.FromResult(intervals);
    }
}
