/*
 * Delegates run creation to ICreateInversionUseCase and hands back only the run from its result
 * tuple. The delegated call takes the inversion name after the settings, not before the sections.
 */
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;
using Microsoft.Extensions.Logging;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Implementations;

/// <summary>
/// Creates an inversion run from the given sections and settings and returns the created run,
/// or null when none was created.
/// </summary>
public sealed class StartInversionUseCase : IStartInversionUseCase
{
    private readonly ICreateInversionUseCase _createInversionUseCase;
    private readonly ILogger<StartInversionUseCase> _logger;

    public StartInversionUseCase(
        ICreateInversionUseCase createInversionUseCase,
        ILogger<StartInversionUseCase> logger)
    {
        _createInversionUseCase = createInversionUseCase;
        _logger = logger;
    }

    public async Task<InversionRun?> StartAsync(
        long projectId,
        string inversionName,
        IList<PlotSection> sections,
        ILupusRunSettings settings,
        CancellationToken ct = default)
    {
        // The second tuple element is discarded, so whatever it reports does not reach the caller,
        // and a null run is passed through unchanged.
        var (run, _) =
            await _createInversionUseCase.CreateInversionFromSection(projectId, sections, settings, inversionName, ct);

        return run;
    }
}
