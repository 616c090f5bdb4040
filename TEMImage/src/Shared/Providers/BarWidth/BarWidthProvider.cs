/*
 * Caches each project's bar width from the protocol table and announces changes through
 * BarWidthChanged. Reads fill the cache one project at a time. A subscription to protocol table
 * changes reloads all rows and raises the event for each width that differs from the cache. A save
 * updates the cache first, then the database, and then raises the event with the caller's source.
 * One lock guards the dictionary, while the awaited database calls run outside it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Shared.Contracts.BarWidth;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Database.Types;

namespace TEMImage.Shared.Providers.BarWidth;

public sealed class BarWidthProvider : IBarWidthContract
{
    private readonly IDatabaseService _db;
    private readonly Lock _lock = new();

    private Dictionary<long, double> _barWidths = new();

    public event EventHandler<BarWidthChangedEventArgs>? BarWidthChanged;

    public BarWidthProvider(IDatabaseService db)
    {
        _db = db;
        // Subscribing in the constructor means cache refreshes begin as soon as the provider
        // exists.
        _db.SubscribeToChanges<ProtocolTable>("BarWidthDatabaseSource", OnTableChanges, SubscriptionPriority.Default);
    }

    public async Task<double?> GetBarWidthAsync(long projectId, CancellationToken ct = default)
    {
        // When not connected, the result is null, which is not cached, so a call made after
        // connecting still queries.
        if (!_db.IsConnected) return null;

        using (_lock.EnterScope())
        {
            if (_barWidths.TryGetValue(projectId, out var cached))
                return cached;
        }

        // A project with no protocol row yields the default 0, which is cached and returned like a
        // stored width.
        var barWidth = await _db.Query<ProtocolTable>()
                                .Where(r => r.ProjectId == projectId)
                                .Select(p => p.BarWidth)
                                .FirstOrDefaultAsync(ct);

        using (_lock.EnterScope())
        {
            _barWidths[projectId] = barWidth;
        }

        return barWidth;
    }

    private void OnTableChanges()
    {
        if (!_db.IsConnected) return;

        using (_lock.EnterScope())
        {
            // All protocol rows are reloaded while the lock is held, and event handlers also run
            // under it; cached projects missing from the reload stay in the cache.
            var protocolData = _db.Query<ProtocolTable>().Select(p => new { p.ProjectId, p.BarWidth }).ToList();

            foreach (var protocolRow in protocolData)
            {
                // A project not yet in the cache also counts as changed, so the first reload
                // raises the event for every project not read before.
                if (!_barWidths.ContainsKey(protocolRow.ProjectId) || _barWidths[protocolRow.ProjectId] != protocolRow.BarWidth)
                {
                    _barWidths[protocolRow.ProjectId] = protocolRow.BarWidth;
                    BarWidthChanged?.Invoke(this, new BarWidthChangedEventArgs(protocolRow.ProjectId, protocolRow.BarWidth, this));
                }
            }
        }
    }

    public async Task SaveBarWidthAsync(object source, int projectId, double barWidth, CancellationToken ct = default)
    {
        if (!_db.IsConnected) return;

        using (_lock.EnterScope())
        {
            // Saving the width that is already cached returns before any write and raises no
            // event.
            if (_barWidths.ContainsKey(projectId) && _barWidths[projectId] == barWidth)
                return;
            // The cache takes the new width before the write, so OnTableChanges, run by the write's
            // table change, finds it unchanged and leaves the event to the one below. A statement
            // that fails still reports the table change, so the reload puts the stored width back.
            _barWidths[projectId] = barWidth;
        }

        await _db.UpdateAsync<ProtocolTable>(p => p.ProjectId == projectId, new { BarWidth = barWidth }, ct);

        // Here the caller's source is both sender and argument, while reload events use the
        // provider itself.
        BarWidthChanged?.Invoke(source, new BarWidthChangedEventArgs(projectId, barWidth, source));
    }
}
