using System;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;

namespace TEMImage.Features.LineIntervals.Data;

/// <summary>
/// Facade over the shared database's transaction surface: runs line-division work inside a
/// transaction, or with change notifications deferred until the work completes.
/// </summary>
public sealed class LineDivisionTransaction : ILineDivisionTransaction
{
    private const string Source = nameof(LineIntervals);

    private readonly IDatabaseService _db;

    public LineDivisionTransaction(IDatabaseService db)
    {
        _db = db;
    }

    /// <summary>
    /// Work receives the caller's token, not the one passed into the transaction delegate.
    /// </summary>
    public Task RunAsync(Func<CancellationToken, Task> work, CancellationToken ct = default)
        => _db.InTransactionAsync(Source, _ => work(ct), ct);

    /// <summary>
    /// Work runs without a transaction here; only change notifications are held back until it
    /// completes.
    /// </summary>
    public Task RunSuppressingNotificationsAsync(Func<CancellationToken, Task> work, CancellationToken ct = default)
        => _db.RunWithDeferredChangeNotificationsAsync(() => work(ct), ct);
}
