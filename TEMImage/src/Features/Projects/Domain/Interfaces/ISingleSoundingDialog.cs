using System.Threading;
using System.Threading.Tasks;

namespace TEMImage.Features.Projects.Domain.Interfaces;

/// <summary>
/// Opens the Single Sounding dialog from Projects (e.g. Raw project tree context menu).
/// </summary>
public interface ISingleSoundingDialog
{
    /// <summary>
    /// Shows the Single Sounding dialog for the project (preferred inversion run resolved inside).
    /// </summary>
    Task ShowForProjectAsync(int projectId, CancellationToken ct = default);

    /// <summary>
    /// Shows the Single Sounding dialog for an explicit inversion run id.
    /// </summary>
    Task ShowForInversionAsync(long inversionRunId, CancellationToken ct = default);
}
