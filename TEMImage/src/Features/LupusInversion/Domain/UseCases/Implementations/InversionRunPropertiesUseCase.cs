/*
 * Reads a run's stored input head through the repository and turns it into view data: names,
 * derived settings, and which moments the run used. Settings are derived by
 * InversionRunSettingsFromInput, and only when Lupus settings were persisted.
 */
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Implementations;

/// <summary>
/// Loads an inversion run's input head and derives the run and project names and optional protocol
/// settings a UI needs to show the inversion's properties.
/// </summary>
public sealed class InversionRunPropertiesUseCase : IInversionRunPropertiesUseCase
{
    private readonly ILupusInversionRepository _repository;

    public InversionRunPropertiesUseCase(ILupusInversionRepository repository)
    {
        _repository = repository;
    }

    public async Task<InversionRunProperties?> GetAsync(long inversionRunId, CancellationToken ct = default)
    {
        var head = await _repository.GetInversionInputHeadAsync(inversionRunId, ct);
        // An unknown run yields null rather than an exception.
        if (head is null) return null;

        // Without persisted LupusSettings the result still carries both names, with settings left
        // null.
        var settings = head.LupusSettings is { } lupusSettings
            ? InversionRunSettingsFromInput.Derive(lupusSettings, head.FirstModel)
            : null;

        return new InversionRunProperties(head.InversionRunName, head.ProjectName, settings);
    }

    public async Task<MomentSelection?> GetMomentSelectionAsync(
        long inversionRunId,
        CancellationToken ct = default)
    {
        var moments = await _repository.GetInputMomentsAsync(inversionRunId, ct);

        // Maps the two flags to a selection, e.g. moments containing only High give HMOnly; an
        // empty set, or one with neither Low nor High, gives null.
        return (moments.Contains(MomentType.Low), moments.Contains(MomentType.High)) switch
        {
            (true, true) => MomentSelection.Both,
            (true, false) => MomentSelection.LMOnly,
            (false, true) => MomentSelection.HMOnly,
            _ => (MomentSelection?)null,
        };
    }
}
