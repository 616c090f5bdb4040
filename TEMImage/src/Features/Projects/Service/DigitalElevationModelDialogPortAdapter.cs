/*
 * Forwards the project's request to show the digital elevation model dialog to the shared
 * contract, passing the project id and token through and returning the contract's task without
 * awaiting it.
 */
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;
using TEMImage.Shared.Contracts.Export;
using TEMImage.Shared.Contracts.DigitalElevationModel;

namespace TEMImage.Features.Projects.Service;

public sealed class DigitalElevationModelDialogPortAdapter(IDigitalElevationModelDialogContract contract)
    : IDigitalElevationModelDialogPort
{
    public Task ShowAsync(long projectId, CancellationToken ct = default)
    {
        return contract.ShowAsync(projectId, ct);
    }
}
