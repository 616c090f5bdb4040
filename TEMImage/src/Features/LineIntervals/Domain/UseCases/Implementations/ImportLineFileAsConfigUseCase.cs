using Microsoft.Extensions.Logging;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Features.LineIntervals.Domain.UseCases.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LineIntervals.Domain.UseCases.Implementations;

/// <summary>
/// Reads a line file and stores its lines as a new, active configuration of a project.
/// </summary>
/// <param name="parser">Parser that reads the file.</param>
/// <param name="createAndActivate">Use case that stores the result as a configuration of the project and activates it.</param>
/// <param name="logger">Logger used to record the outcome.</param>
public sealed class ImportLineFileAsConfigUseCase(
    ILineFileParser parser,
    ICreateAndActivateLineConfigUseCase createAndActivate,
    ILogger<ImportLineFileAsConfigUseCase> logger) : IImportLineFileAsConfigUseCase
{
    /// <inheritdoc />
    public async Task<int> ExecuteAsync(long projectId, string path, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A line file path is required.", nameof(path));
        }

        // A file with no lines creates no configuration and leaves the active one unchanged.
        IReadOnlyList<Entities.LineInterval> intervals = await parser.ParseAsync(path, ct);
        if (intervals.Count == 0)
        {
            logger.LogDebug("Line file {FilePath} holds no lines; no configuration created for project {ProjectId}", path, projectId);
            return 0;
        }

        string name = Path.GetFileNameWithoutExtension(path);
        // If the name without its extension is blank, for example ".lines", the full file name is
        // used instead.
        if (string.IsNullOrWhiteSpace(name))
        {
            name = Path.GetFileName(path);
        }

        // Every import creates a new configuration; importing the same file twice stores two
        // configurations.
        int stored = await createAndActivate.ExecuteAsync(
            projectId, name, LineConfigKind.ImportedPartition, intervals, LineOrigin.Imported, ct);

        logger.LogInformation(
            "Loaded {LineCount} lines from line file {FilePath} as a new configuration of project {ProjectId}",
            stored,
            path,
            projectId);
        return stored;
    }
}
