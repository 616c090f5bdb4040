/*
 * Implements the public plot bounds contract by delegating to the two use cases. It translates
 * between the domain types and the contract types in both directions. Calls pass straight through,
 * and a null from a use case stays null instead of being mapped.
 */
using TEMImage.Features.PlotBounds.Domain.Entities;
using TEMImage.Features.PlotBounds.Domain.UseCases;
using TEMImage.Shared.Contracts.PlotBounds;

namespace TEMImage.Features.PlotBounds.Service;

public sealed class ProjectPlotBoundsService : IProjectPlotBoundsContract
{
    private readonly ManageProjectPlotBoundsUseCase _boundsUseCase;
    private readonly ManageProjectPlotBoundsOverridesUseCase _overridesUseCase;

    /// <summary>
    /// Internal, so outside code obtains this class only through the IProjectPlotBoundsContract
    /// registration.
    /// </summary>
    internal ProjectPlotBoundsService(
        ManageProjectPlotBoundsUseCase boundsUseCase,
        ManageProjectPlotBoundsOverridesUseCase overridesUseCase)
    {
        _boundsUseCase = boundsUseCase;
        _overridesUseCase = overridesUseCase;
    }

    public async Task<ProjectPlotBounds?> TryGetStoredAsync(int projectId, CancellationToken ct = default)
    {
        var stored = await _boundsUseCase.TryGetStoredAsync(projectId, ct);
        return stored == null ? null : ToContract(stored);
    }

    public async Task<ProjectPlotBounds> GetOrCalculateAndStoreAsync(int projectId, CancellationToken ct = default)
    {
        var result = await _boundsUseCase.GetOrCalculateAndStoreAsync(projectId, ct);
        return ToContract(result);
    }

    public async Task<ProjectPlotBounds> RecalculateAndStoreAsync(int projectId, CancellationToken ct = default)
    {
        var result = await _boundsUseCase.RecalculateAndStoreAsync(projectId, ct);
        return ToContract(result);
    }

    public async Task<ProjectPlotBoundsOverrides?> TryGetOverridesAsync(int projectId, CancellationToken ct = default)
    {
        var overrides = await _overridesUseCase.TryGetOverridesAsync(projectId, ct);
        return overrides == null ? null : ToContract(overrides);
    }

    public async Task SetOverridesAsync(
        int projectId,
        ProjectPlotBoundsOverrides overrides,
        CancellationToken ct = default)
    {
        await _overridesUseCase.SetOverridesAsync(projectId, ToDomain(overrides), ct);
    }

    public async Task ClearOverridesAsync(int projectId, CancellationToken ct = default)
    {
        await _overridesUseCase.ClearOverridesAsync(projectId, ct);
    }

    /// <summary>
    /// Copies every field positionally, in the same order as the domain type. Adding a bound means
    /// updating both constructors and this mapping together, and a swapped argument of the same
    /// type would compile without error.
    /// </summary>
    private static ProjectPlotBounds ToContract(ProjectPlotBoundsDomain domain)
    {
        return new ProjectPlotBounds(
            domain.LowMinTime,
            domain.LowMaxTime,
            domain.HighMinTime,
            domain.HighMaxTime,
            domain.LowMinAbsDbDt,
            domain.LowMaxAbsDbDt,
            domain.HighMinAbsDbDt,
            domain.HighMaxAbsDbDt,
            domain.RhoaMin,
            domain.RhoaMax,
            domain.CalculatedAtUtc,
            domain.VoltageMin,
            domain.VoltageMax,
            domain.TimeMin,
            domain.TimeMax);
    }

    /// <summary>
    /// CalculatedAtUtc appears only on bounds, and UpdatedAtUtc only on overrides. The timestamp is
    /// copied as is and is not refreshed here.
    /// </summary>
    private static ProjectPlotBoundsOverrides ToContract(ProjectPlotBoundsOverridesDomain domain)
    {
        return new ProjectPlotBoundsOverrides(
            domain.SoundingXMin,
            domain.SoundingXMax,
            domain.SoundingDbDtYMin,
            domain.SoundingDbDtYMax,
            domain.SoundingRhoaYMin,
            domain.SoundingRhoaYMax,
            domain.DataPlotLowYMin,
            domain.DataPlotLowYMax,
            domain.DataPlotHighYMin,
            domain.DataPlotHighYMax,
            domain.UpdatedAtUtc);
    }

    /// <summary>
    /// Values from the caller are passed to the domain without checks. Any range validation must
    /// happen elsewhere.
    /// </summary>
    private static ProjectPlotBoundsOverridesDomain ToDomain(ProjectPlotBoundsOverrides contract)
    {
        return new ProjectPlotBoundsOverridesDomain(
            contract.SoundingXMin,
            contract.SoundingXMax,
            contract.SoundingDbDtYMin,
            contract.SoundingDbDtYMax,
            contract.SoundingRhoaYMin,
            contract.SoundingRhoaYMax,
            contract.DataPlotLowYMin,
            contract.DataPlotLowYMax,
            contract.DataPlotHighYMin,
            contract.DataPlotHighYMax,
            contract.UpdatedAtUtc);
    }
}
