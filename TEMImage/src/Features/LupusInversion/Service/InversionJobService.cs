/*
 * Implements the status-window contract by passing the inversion id to the job manager's
 * ShowJobStatus and awaiting it, so its completion and any exception come straight from the
 * manager.
 */
using System.Threading.Tasks;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Shared.Contracts.LupusInversion;

namespace TEMImage.Features.LupusInversion.Service;

public class InversionJobService : IInversionStatusWindowContract
{
    private readonly IInversionJobManager _inversionJobManager;

    public InversionJobService(IInversionJobManager inversionJobManager)
    {
        _inversionJobManager = inversionJobManager;
    }

    public async Task ShowInversionStatus(long inversionId)
    {
        await _inversionJobManager.ShowJobStatus(inversionId);
    }
}
