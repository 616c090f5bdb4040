/*
 * Monitors a run identified by project name and start time against a maximum iteration count,
 * passing each update to a callback.
 */
using TEMImage.Features.LupusInversion.Domain.Entities;

namespace TEMImage.Features.LupusInversion.Domain.Interface;

public interface ILupusInversionProgressMonitor
{
    Task MonitorAsync(
        string projectName,
        DateTime startedAtUtc,
        int maximumIterations,
        Action<LupusInversionProgressUpdate> onUpdate,
        CancellationToken ct);
}
