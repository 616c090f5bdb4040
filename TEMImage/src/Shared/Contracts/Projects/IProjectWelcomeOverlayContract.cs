/*
 * Lets other code dismiss the project welcome overlay.
 */
namespace TEMImage.Shared.Contracts.Projects;

public interface IProjectWelcomeOverlayContract
{
    void Dismiss();
}
