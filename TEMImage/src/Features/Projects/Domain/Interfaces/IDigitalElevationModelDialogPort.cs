/*
 * Opens the digital elevation model dialog for a project; the call is awaitable and cancellable.
 */
using System.Threading;
using System.Threading.Tasks;

namespace TEMImage.Features.Projects.Domain.Interfaces;

public interface IDigitalElevationModelDialogPort
{
    Task ShowAsync(long projectId, CancellationToken ct = default);
}
