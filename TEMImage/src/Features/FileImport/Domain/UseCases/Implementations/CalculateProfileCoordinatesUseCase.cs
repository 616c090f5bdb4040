using Microsoft.Extensions.Logging;
using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Features.FileImport.Domain.UseCases.Interfaces;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Domain.UseCases.Implementations;

/// <inheritdoc/>
public class CalculateProfileCoordinatesUseCase : ICalculateProfileCoordinatesUseCase
{
    private readonly IFileAndRawDataRepository _fileAndRawDataRepository;
    private readonly ILogger<CalculateProfileCoordinatesUseCase> _logger;
    private readonly ISettingReader<IProfileCoordinateSettings> _settings;

    /// <summary>
    /// Initializes a new instance of <see cref="CalculateProfileCoordinatesUseCase"/>.
    /// </summary>
    /// <param name="fileAndRawDataRepository"> Repository for loading and saving raw data.</param>
    /// <param name="logger">Logger for profile coordinate calculation diagnostics.</param>
    /// <param name="settings">Settings for calculating profile coordinates.</param>
    public CalculateProfileCoordinatesUseCase(IFileAndRawDataRepository fileAndRawDataRepository,
                                              ILogger<CalculateProfileCoordinatesUseCase> logger,
                                              ISettingReader<IProfileCoordinateSettings> settings)
    {
        _logger = logger;
        _fileAndRawDataRepository = fileAndRawDataRepository;
        _settings = settings;
    }

    /// <summary>
    /// Calculates profile coordinates for a collection of raw data and updates the database.
    /// </summary>
    /// <remarks>
    /// When <paramref name="seeds"/> is supplied, the running cursors (the last global sample and the
    /// last sample of each line) are seeded from it instead of starting from zero. This lets the
    /// import path calculate coordinates for soundings streamed in arbitrary blocks, where the
    /// previous block is no longer in memory.
    /// </remarks>
    /// <param name="projectId">The Id of the project.</param>
    /// <param name="rawData">The raw data collection to calculate profile coordinates for.</param>
    /// <param name="seeds">Optional running cursors carried over from previously imported rows.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task CalculateProfileCoordinates(long projectId, ICollection<RawData> rawData, ProfileCoordinateSeeds? seeds = null, CancellationToken ct = default)
    {
        // Without seeds both cursors start empty, so the first sample of this batch is treated as
        // the first sample of the project.
        var last = seeds?.LastGlobal;
        // The seeded per-line map is copied, so updating cursors here never changes the caller's
        // seeds.
        var lastLine = seeds is not null
            ? new Dictionary<long, RawData>(seeds.LastPerLine)
            : new Dictionary<long, RawData>();

        var timing = CalculationMetric.Start();

        // Iterate over the raw data collection to calculate profile coordinates.
        foreach (var data in rawData)
        {
            // This branch only runs for the very first sample with no seed; every later sample has
            // a previous global sample.
            if (last == null)
            {
                // First sample of a project starts at zero.
                data.GlobalProfileCoordinate = 0;
                if (data.LineId.HasValue)
                {
                    data.LineProfileCoordinate = 0;
                }
            }
            else
            {
                // Distance from the previous sample to the current sample.
                var distance = UtmCalculations.Distance(last.UtmX, last.UtmY, data.UtmX, data.UtmY);

                // Calculate global profile coordinate (distance along whole project).
                if (distance < _settings.Value.MinimumDistance && data.GpsSpeed < _settings.Value.MinimumSpeed)
                {
                    // Below the configured movement threshold, keep the previous coordinate.
                    data.GlobalProfileCoordinate = last.GlobalProfileCoordinate;
                }
                else
                {
                    // Add the movement since the last sample.
                    data.GlobalProfileCoordinate = last.GlobalProfileCoordinate + distance;
                };

                // Calculate line profile coordinate (distance along current line).
                if (data.LineId.HasValue)
                {
                    // A line seen for the first time starts at zero even when the global
                    // coordinate has already advanced, e.g. line 2 starting at global 850 m gets
                    // line coordinate 0.
                    if (!lastLine.ContainsKey(data.LineId.Value))
                    {
                        // First sample of this line starts at zero.
                        data.LineProfileCoordinate = 0;
                        lastLine[data.LineId.Value] = data;
                    }
                    else
                    {
                        // Distance from the previous sample on the same line.
                        var lineDistance = UtmCalculations.Distance(lastLine[data.LineId.Value].UtmX, lastLine[data.LineId.Value].UtmY, data.UtmX, data.UtmY);

                        // Keep the previous coordinate below the movement threshold.
                        if (lineDistance < _settings.Value.MinimumDistance && data.GpsSpeed < _settings.Value.MinimumSpeed)
                        {
                            // A sample is only held in place when both distance and GPS speed are
                            // below their thresholds; a short hop at high speed still counts as
                            // movement.
                            data.LineProfileCoordinate = lastLine[data.LineId.Value].LineProfileCoordinate;
                        }
                        else
                        {
                            // Add the movement since the last sample on this line.
                            data.LineProfileCoordinate = lastLine[data.LineId.Value].LineProfileCoordinate + lineDistance;
                        };
                    };
                }
            }

            // Save the current data for coordinate branch.
            if (data.LineId.HasValue)
            {
                // The cursor is replaced even when the coordinate was held, so the next distance
                // is measured from this sample, not from the last one that moved.
                lastLine[data.LineId.Value] = data;
            }

            // Save current sample as last for global coordinate calculation.
            last = data;
        }

        // Logs the elapsed time for the whole batch against the number of soundings processed.
        timing.Log(_logger, rawData.Count);
    }

    /// <summary>
    /// Shared by all instances; the five-second value is passed to the metric alongside the debug
    /// log level.
    /// </summary>
    private static readonly TimingMetric CalculationMetric =
        new("FileImport", "profile_coordinate_calculation",
            "Calculated profile coordinates for {SoundingCount} soundings",
            LogLevel.Debug, TimeSpan.FromSeconds(5));
}
