/*
 * Shows the create-profile dialog bound to a view model and returns a nullable dialog result.
 */
using System.Threading.Tasks;
using TEMImage.Features.Projects.Domain.ValueObjects;
using TEMImage.Features.Projects.Presentation.ViewModels;

namespace TEMImage.Features.Projects.Presentation.Dialogs;

public interface ICreateProfileDialogPort
{
    Task<CreateProfileDialogResult?> ShowAsync(CreateProfileDialogViewModel viewModel);
}
