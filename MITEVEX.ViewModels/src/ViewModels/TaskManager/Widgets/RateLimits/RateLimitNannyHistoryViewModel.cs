/*
 * Keeps a grid of rate-limit snapshots from the last minute that the nanny reported.
 * InitializeAsync seeds the cache from the nanny's status history, keeping only Caution or Warn
 * statuses, then connects the grid and subscribes to status changes. Each change adds its
 * snapshots and drops those older than a minute. A one-second timer, started in the constructor,
 * prunes the same way between changes. StartAsync resumes grid updates; StopAsync unsubscribes and
 * stops the timer.
 */
using System.Reactive.Linq;
using System.Runtime.Serialization;
using DynamicData;
using DynamicData.Binding;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.RestRequestDetails;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits;

[DataContract]
public class RateLimitNannyHistoryViewModel : ViewModelBase, IDockableContent
{
    private readonly INanny<RateLimitSnapshot, RateLimitStatus> _rateLimitNanny;

    public DataGridViewModel<RateLimitSnapshotDTO, string, RateLimitSnapshotDTOViewModel> DataGrid { get; } = SWRateLimitGridMetaData.CreateDataGrid();

    /// <summary>
    /// Keyed by RateLimitModelUniqueId, so a later snapshot with the same id replaces the earlier
    /// row instead of adding a second one.
    /// </summary>
    private readonly SourceCache<RateLimitSnapshotDTO, string> _sourceCache = new(dto => dto.RateLimitModelUniqueId);

    /// <summary>
    /// Negative so that adding it to the current time gives the cutoff one minute in the past.
    /// </summary>
    private readonly TimeSpan _historyDuration = TimeSpan.FromMinutes(-1);

    private readonly IDisposable _expirySubscription;


    public RateLimitNannyHistoryViewModel(INanny<RateLimitSnapshot, RateLimitStatus> rateLimitNanny)
    {
        _rateLimitNanny = rateLimitNanny;

        // This needs to be done, because the source cache can hold items for the last
        // Minute only. If we don't remove persistent items, worst case the items stay infinitly
        // because updates arrive very infrequently.
        _expirySubscription = Observable
            .Interval(TimeSpan.FromSeconds(1))
            .Select(_ => DateTime.UtcNow.Add(_historyDuration))
            .Select(x => _sourceCache.Items
                .Where(dto => dto.TimeStampUTC < x)
                .Select(s => s.RateLimitModelUniqueId)
                .ToHashSet())
            .Do(x =>
            {
                // At time T the cutoff is T minus 60 s: an item stamped 61 s earlier is older and
                // removed, while one stamped 59 s earlier stays.
                _sourceCache.Edit(edit =>
                {
                    edit.Remove(x);
                });
            })
            .Subscribe();
    }


    /// <inheritdoc />
    public Task InitializeAsync()
    {

        // Only statuses newer than a minute and at Caution or Warn seed the grid; a status with
        // null Snapshots adds nothing.
        var initialSnapshots = _rateLimitNanny.StatusHistory
            .OfType<RateLimitStatus>()
            .Where(x => x.DateTimeUTC > DateTime.UtcNow.Add(_historyDuration))
            .Where(x=>x.StatusLevel is NannyStatusLevel.Caution or NannyStatusLevel.Warn)
            .SelectMany(x=> x.Snapshots ?? []);

        // The cache is filled before the grid is connected to it.
        _sourceCache.AddOrUpdate(initialSnapshots);


        DataGrid.Connect(_sourceCache);

        // Subscribed here rather than in StartAsync; StopAsync removes it.
        _rateLimitNanny.SubscribeToStatusChanged(SWSubscribeType.Subscribe, OnStatusChanged);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike the seeding, this takes the snapshots of every status change, whatever its level.
    /// </summary>
    private Task OnStatusChanged(StatusChangedDTO<RateLimitStatus> dto)
    {
        var now = DateTime.UtcNow;
        var timeoutTime = now.Add(_historyDuration);
        // Expired keys are collected before the edit, from items already in the cache.
        var itemsToRemove = _sourceCache.Items
            .Where(x => x.TimeStampUTC < timeoutTime)
            .Select(s => s.RateLimitModelUniqueId)
            .ToHashSet();

        // Adding and removing inside one Edit gives the grid a single change set.
        _sourceCache.Edit(edit =>
        {
            edit.AddOrUpdate(dto.NewStatus.Snapshots ?? []);
            edit.Remove(itemsToRemove);
        });

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StartAsync()
    {
        // Grid updates resume only once the widget starts, after InitializeAsync has connected the
        // cache.
        DataGrid.ResumeUpdates();
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync()
    {
        // Dispose the grid's header content
        if (DataGrid.HeaderContent is IDisposable sniffer)
        {
            sniffer.Dispose();
        }

        _rateLimitNanny.SubscribeToStatusChanged(SWSubscribeType.Unsubscribe, OnStatusChanged);

        // Stops the one-second pruning timer started in the constructor.
        _expirySubscription.Dispose();

        return Task.CompletedTask;
    }
}
