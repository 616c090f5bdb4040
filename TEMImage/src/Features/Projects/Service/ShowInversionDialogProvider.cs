using System.Threading.Tasks;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;
using TEMImage.Shared.Contracts.LupusInversion;

namespace TEMImage.Features.Projects.Service;

/// <summary>
/// Implements <see cref="IShowInversionDialogContract"/> by delegating to
/// <see cref="IOpenInversionDialogUseCase"/>.
/// </summary>
/// <param name="openDialog">
/// The <see cref="IOpenInversionDialogUseCase"/> that opens the inversion dialog.
/// </param>
public sealed class ShowInversionDialogProvider(
    IOpenInversionDialogUseCase openDialog) : IShowInversionDialogContract
{
    /// <summary>
    /// Delegates to the use case, so the contract caller never depends on the Projects use-case
    /// interfaces.
    /// </summary>
    public Task ShowAsync(long projectId) => openDialog.OpenInversionDialogAsync(projectId);
}
