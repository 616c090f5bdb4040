/*
 * Manages inversion runs: deleting one or many, cancelling, listing or fetching inversion info,
 * and showing job status and properties dialogs. Single delete and cancel return an Error value,
 * while batch delete returns a list of ids. InversionListChanged gives listeners a signal for
 * changes to the inversion list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TEMImage.Features.Projects.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Projects.Domain.Interfaces;

public interface IInversionJobManagerPort
{
    Task<Error> DeleteInversionRunAsync(long inversionRunId, CancellationToken ct = default);
    Task<IReadOnlyList<long>> DeleteInversionRunsAsync(IReadOnlyList<long> inversionRunIds, CancellationToken ct = default);
    Task<Error> CancelInversionRunAsync(long inversionRunId, CancellationToken ct = default);
    IEnumerable<InversionInfo> GetAllInversions();
    InversionInfo GetInversions(long inversionId);
    Task ShowJobStatus(long inversionRunId, CancellationToken ct = default);
    /// <summary>
    /// Shows the inversion properties dialog for a completed inversion run.
    /// </summary>
    Task ShowInversionPropertiesAsync(long inversionRunId);

    event EventHandler? InversionListChanged;
}
