/*
 * Starts an inversion for a project from a name, a list of sections and run settings. The
 * resulting inversion run is returned asynchronously.
 */
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;

public interface IStartInversionUseCase
{
    public Task<InversionRun> StartAsync(
        long projectId,
        string inversionName,
        IList<PlotSection> sections,
        ILupusRunSettings settings,
        CancellationToken ct = default);
}
