/*
 * Asks for a search radius in meters, starting from a default, and returns a nullable value.
 */
namespace TEMImage.Features.Projects.Presentation.Dialogs;

public interface ILineSearchRadiusDialogPort
{
    Task<double?> ShowAsync(double defaultRadiusMeters);
}
