/*
 * Returns a project's plot bounds from the repository, or calculates them with
 * CalculateProjectPlotBoundsUseCase and stores the result. Two timing metrics measure first-time
 * calculation and forced recalculation, both logged at Debug level.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.PlotBounds.Domain.Entities;
using TEMImage.Features.PlotBounds.Domain.Interfaces;
using TEMImage.Shared.Logging;

namespace TEMImage.Features.PlotBounds.Domain.UseCases;

internal sealed class ManageProjectPlotBoundsUseCase
{
    private static readonly TimingMetric FirstCalculationMetric =
        new TimingMetric("PlotBounds", "bounds_first_calculation",
            "No stored plot bounds for project {ProjectId}; calculated them", LogLevel.Debug);

    private static readonly TimingMetric RecalculationMetric =
        new TimingMetric("PlotBounds", "bounds_recalculation",
            "Recalculated plot bounds for project {ProjectId}", LogLevel.Debug);

    private readonly IPlotBoundsRepository _repository;
    private readonly CalculateProjectPlotBoundsUseCase _calculateUseCase;
    private readonly ILogger<ManageProjectPlotBoundsUseCase> _logger;

    public ManageProjectPlotBoundsUseCase(
        IPlotBoundsRepository repository,
        CalculateProjectPlotBoundsUseCase calculateUseCase,
        ILogger<ManageProjectPlotBoundsUseCase> logger)
    {
        _repository = repository;
        _calculateUseCase = calculateUseCase;
        _logger = logger;
    }

    /// <summary>
    /// Returns null without a connection, so GetOrCalculateAndStoreAsync then always calculates.
    /// </summary>
    public async Task<ProjectPlotBoundsDomain?> TryGetStoredAsync(int projectId, CancellationToken ct = default)
    {
        if (!_repository.IsConnected)
        {
            return null;
        }

        return await _repository.TryGetStoredBoundsAsync(projectId, ct);
    }

    /// <summary>
    /// Stored bounds are returned untouched, however old they are. Only a missing record triggers a
    /// calculation. Without a connection, the calculated (all-null) bounds are returned but not
    /// stored.
    /// </summary>
    public async Task<ProjectPlotBoundsDomain> GetOrCalculateAndStoreAsync(int projectId, CancellationToken ct = default)
    {
        var stored = await TryGetStoredAsync(projectId, ct);
        if (stored != null)
        {
            return stored;
        }

        // Timing starts before the calculation and is logged after the upsert, so it covers both
        // steps. If either step throws, nothing is logged.
        var calculationTiming = FirstCalculationMetric.Start();
        var calculated = await _calculateUseCase.ExecuteAsync(projectId, ct);
        if (_repository.IsConnected)
        {
            await _repository.UpsertStoredBoundsAsync(projectId, calculated, ct);
        }

        calculationTiming.Log(_logger, projectId);

        return calculated;
    }

    /// <summary>
    /// Ignores any stored bounds and overwrites them when connected.
    /// </summary>
    public async Task<ProjectPlotBoundsDomain> RecalculateAndStoreAsync(int projectId, CancellationToken ct = default)
    {
        var calculationTiming = RecalculationMetric.Start();
        var calculated = await _calculateUseCase.ExecuteAsync(projectId, ct);
        if (_repository.IsConnected)
        {
            await _repository.UpsertStoredBoundsAsync(projectId, calculated, ct);
        }

        calculationTiming.Log(_logger, projectId);

        return calculated;
    }
}
