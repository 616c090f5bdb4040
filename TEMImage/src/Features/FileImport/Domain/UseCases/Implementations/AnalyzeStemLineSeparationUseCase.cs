/*
 * Builds a line-separation plan for sTEM STB sources. It reads each source's companion station
 * file and passes the collected project names and line numbers to
 * StemProjectLineSeparation.Analyze. A source whose station file cannot be read is logged at debug
 * level and left out, so the plan covers only sources with readable station data. When the plan
 * asks for a prompt, the project count and the shared line numbers are logged.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.FileImport.Domain.Calculations;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Features.FileImport.Domain.UseCases.Interfaces;
using static TEMImage.Features.FileImport.Domain.Calculations.StemProjectLineSeparation;

namespace TEMImage.Features.FileImport.Domain.UseCases.Implementations;

/// <summary>
/// Reads station parameters for the directly imported sTEM STB files and returns the pure line
/// separation analysis for those sources grouped by project.
/// </summary>
public class AnalyzeStemLineSeparationUseCase : IAnalyzeStemLineSeparationUseCase
{
    private readonly IReadStationFileUseCase _readStationFile;
    private readonly ILogger<AnalyzeStemLineSeparationUseCase> _logger;

    /// <summary>
    /// Initializes a new <see cref="AnalyzeStemLineSeparationUseCase"/>.
    /// </summary>
    public AnalyzeStemLineSeparationUseCase(
        IReadStationFileUseCase readStationFile,
        ILogger<AnalyzeStemLineSeparationUseCase> logger)
    {
        _readStationFile = readStationFile;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<SeparationPlan> AnalyzeAsync(
        IReadOnlyList<string> stbFilePaths,
        IEnumerable<int>? existingLineNumbers = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stbFilePaths);

        // The capacity is the input count, which is the most entries the list can get because
        // unreadable sources are skipped.
        var stations = new List<IncomingStation>(stbFilePaths.Count);
        foreach (var stbPath in stbFilePaths)
        {
            // Cancellation is checked before each read, so a cancelled token stops the loop before
            // the next station file is opened.
            ct.ThrowIfCancellationRequested();
            // The station file sits beside the STB file with the same base name, so
            // "survey/run1.stb" maps to "survey/run1.stn".
            var stationFilePath = Path.ChangeExtension(stbPath, "stn");
            var result = await _readStationFile.ReadStationFileAsync(stationFilePath, ct);
            if (result.Error() is { } error)
            {
                _logger.LogDebug(
                    "Skipping {FilePath} while analysing line separation: {Error}",
                    stationFilePath, error);
                continue;
            }

            var stationFile = result.Value!;
            // The entry keeps the STB path, not the station path, so the plan points back to the
            // files the caller passed in.
            stations.Add(new IncomingStation(stbPath, stationFile.ProjectName, stationFile.LineNumber));
        }

        // existingLineNumbers is passed through unchanged, and it may be null.
        var plan = StemProjectLineSeparation.Analyze(stations, existingLineNumbers);
        if (plan.ShouldPrompt)
        {
            _logger.LogInformation(
                "{ProjectCount} sTEM source projects share line numbers {SharedLineNumbers}",
                plan.Projects.Count, plan.SharedLineNumbersText);
        }

        return plan;
    }
}
