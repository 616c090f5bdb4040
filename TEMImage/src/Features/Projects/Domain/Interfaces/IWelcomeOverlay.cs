/*
 * Lets callers dismiss the welcome overlay through a single method.
 */
namespace TEMImage.Features.Projects.Domain.Interfaces;

public interface IWelcomeOverlay
{
    void Dismiss();
}
