/*
 * Asks the inversion service to show its dialog for a project id and completes when that call
 * completes. Exceptions from the service propagate to the caller unchanged.
 */
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Projects.Domain.UseCases.Implementations
{
    public class OpenInversionDialogUseCase : IOpenInversionDialogUseCase
    {
        private readonly IInversionService _inversionService;

        public OpenInversionDialogUseCase(IInversionService inversionService)
        {
            _inversionService = inversionService;
        }

        public async Task OpenInversionDialogAsync(long projectId)
        {
            await _inversionService.ShowInversionDialogAsync(projectId);
        }
    }
}
