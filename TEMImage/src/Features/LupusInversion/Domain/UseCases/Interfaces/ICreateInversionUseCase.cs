/*
 * Two ways to create an inversion run. One works from project sections with explicit settings, the
 * other from the id of an existing run. Both return the run paired with an inversion process.
 */
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;

public interface ICreateInversionUseCase
{
    Task<(InversionRun Run, IInversionProcess Process)> CreateInversionFromSection(
        long projectId, 
        IList<PlotSection> sections,
        ILupusRunSettings settings,
        string inversionRunName = "",
        CancellationToken ct = default);
    
    /// <summary>
    /// Takes no settings, so the caller supplies only the id of the run to start from.
    /// </summary>
    Task<(InversionRun Run, IInversionProcess Process)> CreateInversionFromExisting(
        long inversionRunId, 
        CancellationToken ct = default);
}
