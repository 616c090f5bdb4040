using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Processing;

namespace TEMImage.Features.Reprocessing.Domain.Interfaces;

/// <summary>
/// Data access for reprocessing: transactions, file ids, settings and project info.
/// </summary>
public interface IReprocessRepository
{
    /// <summary>
    /// Group the calls below in one transaction so a failure does not leave the settings
    /// half-written.
    /// </summary>
    Task<ITransaction> BeginTransactionAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the ids of the project's files; filtering and stacking run once per file.
    /// </summary>
    Task<List<long>> GetFileIds(long projectId, CancellationToken ct = default);

    /// <summary>
    /// Get the full ProcessingSettings (all sections) for a project.
    /// </summary>
    Task<ProcessingSettings> GetProcessingSettings(long projectId, CancellationToken ct = default);

    /// <summary>
    /// Persist the full ProcessingSettings (all sections) for a project.
    /// </summary>
    Task SetProcessingSettings(long projectId, ProcessingSettings settings, CancellationToken ct = default);

    /// <summary>
    /// The instrument type comes back with the project's name.
    /// </summary>
    Task<(string Name, Shared.Types.InstrumentType InstrumentType)> GetProjectInfoAsync(long projectId, CancellationToken ct = default);
}
