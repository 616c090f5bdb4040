using System;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Shared.Processing;

namespace TEMImage.Features.Reprocessing.Domain.UseCases.Interfaces;

/// <summary>
/// Applies processing settings to a project and restacks it.
/// </summary>
public interface IReprocessProjectUseCase
{
    /// <summary>
    /// Apply provided processing settings to a project.
    /// </summary>
    Task ReprocessAsync(long projectId, ProcessingSettings settings, IProgress<ReprocessProgress>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// After manual line membership edits, rebuild line rows and linkage for the
    /// project, then re-stack and reload data.
    /// </summary>
    /// <remarks>
    /// Use <see cref="ReprocessAsync"/> when settings come from the user (for example the
    /// reprocess dialog); use this method when only line composition changed.
    /// </remarks>
    Task RestackAfterLineAssignmentAsync(long projectId, ProcessingSettings fallbackSettings, CancellationToken cancellationToken = default);
}
