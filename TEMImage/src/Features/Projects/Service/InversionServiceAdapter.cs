/*
 * Opens the inversion setup dialog for a project by delegating to the shared dialog contract
 * supplied at construction.
 */
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Shared.Contracts.LupusInversion;

namespace TEMImage.Features.Projects.Service;

public class InversionServiceAdapter : IInversionService
{
    private ILupusDialogContract? _lupusDialogContract;

    public InversionServiceAdapter(ILupusDialogContract lupusDialogContract)
    {
        _lupusDialogContract = lupusDialogContract;
    }

    public async Task ShowInversionDialogAsync(long projectId)
    {
        // The null-forgiving operator relies on the constructor having set the field, and no other
        // code here assigns it.
        await _lupusDialogContract!.ShowAsync(projectId);
    }
}
