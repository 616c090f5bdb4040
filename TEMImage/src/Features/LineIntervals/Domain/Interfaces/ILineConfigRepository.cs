/*
 * Stores line configurations per project. It lists summaries, creates a configuration from
 * intervals with a kind and origin, and renames or deletes one by config id.
 */
using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LineIntervals.Domain.Interfaces;

public interface ILineConfigRepository
{
    Task<IReadOnlyList<LineConfigSummary>> GetConfigsAsync(long projectId, CancellationToken ct = default);

    Task<long> CreateConfigAsync(long projectId, string name, LineConfigKind kind,
        IReadOnlyList<LineInterval> intervals, LineOrigin origin, CancellationToken ct = default);

    Task RenameConfigAsync(long configId, string newName, CancellationToken ct = default);

    Task DeleteConfigAsync(long configId, CancellationToken ct = default);
}
