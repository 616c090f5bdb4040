/*
 * Opens the digital elevation model dialog, either with no project or for one project id.
 */
namespace TEMImage.Shared.Contracts.DigitalElevationModel;

public interface IDigitalElevationModelDialogContract
{
    Task ShowAsync(CancellationToken ct = default);
    Task ShowAsync(long projectId, CancellationToken ct = default);
}
