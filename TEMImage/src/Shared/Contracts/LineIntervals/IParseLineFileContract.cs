namespace TEMImage.Shared.Contracts.LineIntervals;

/// <summary>
/// Parses a CSV / TXT / XLSX file into <see cref="ParsedLineInterval"/> rows
/// using the shared LineFileParser.
/// </summary>
public interface IParseLineFileContract
{
    /// <summary>
    /// One result row per parsed interval; an empty list is a valid result.
    /// </summary>
    Task<IReadOnlyList<ParsedLineInterval>> ParseAsync(string path, CancellationToken ct = default);
}
