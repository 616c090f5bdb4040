using System.Threading;
using System.Threading.Tasks;

namespace TEMImage.Features.Projects.Domain.Interfaces;

/// <summary>
/// Non-modal port: shows a progress dialog and triggers reprocessing.
/// </summary>
public interface IReprocessDialogPort
{
    /// <summary>
    /// Returns once the dialog is shown; it does not wait for reprocessing to finish.
    /// </summary>
    Task ShowAsync(long projectId, CancellationToken ct = default);
}
