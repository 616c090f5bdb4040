using System.Threading;
using System.Threading.Tasks;

namespace TEMImage.Features.Projects.Domain.Interfaces;

/// <summary>
/// Modal port that shows the progress of generating the mean resistivity
/// maps for an inversion run.
/// </summary>
/// <remarks>
/// Domain-level so it can be invoked from <see cref="IInversionService"/>
/// without dragging the dialog into the logic layer.
/// </remarks>
public interface IMeanResistivityMapsProgressDialogPort
{
    /// <summary>
    /// Presents the progress dialog and runs the mean-resistivity-maps pass
    /// asynchronously.
    /// </summary>
    Task<bool> ShowProgressDialogAsync(long inversionRunId, long? gridSetId = null, CancellationToken ct = default);
}
