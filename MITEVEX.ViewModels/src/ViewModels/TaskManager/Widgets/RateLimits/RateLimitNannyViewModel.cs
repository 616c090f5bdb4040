/*
 * Mirrors rate-limit snapshots from the injected nanny into a keyed cache that feeds a data grid.
 * InitializeAsync connects the grid to the cache, subscribes to data updates and applies the
 * current snapshot. StartAsync resumes grid updates, and StopAsync disposes the grid and its
 * header content and unsubscribes. Each update adds or replaces snapshot entries and drops cached
 * rows whose IDs are no longer present. The widget subclass shows the grid compactly, with chosen
 * columns, grouping by exchange and scope, and a descending sort on used percentage.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using DynamicData;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.RestRequestDetails;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits;

[DataContract]
public class RateLimitNannyViewModel(INanny<RateLimitSnapshot, RateLimitStatus> rateLimitNanny) :
    ViewModelBase,
    IDockableContent
{
    /// <summary>
    /// Rows are keyed by RateLimitModelUniqueId, so an entry with an existing ID replaces that row
    /// instead of adding a second one.
    /// </summary>
    private readonly SourceCache<RateLimitSnapshotDTO, string> _sourceCache = new(s => s.RateLimitModelUniqueId);
    public DataGridViewModel<RateLimitSnapshotDTO, string, RateLimitSnapshotDTOViewModel> DataGrid { get; } = SWRateLimitGridMetaData.CreateDataGrid();

    public Task InitializeAsync()
    {
        DataGrid.Connect(_sourceCache);
        rateLimitNanny.SubscribeToDataUpdated(SWSubscribeType.Subscribe, OnDataUpdated);
        // Applies the snapshot that already exists, so the grid fills without waiting for the
        // first update event.
        return OnDataUpdated(rateLimitNanny.Snapshot);
    }


    public Task StartAsync()
    {
        DataGrid.ResumeUpdates();
        return Task.CompletedTask;
    }

    private Task OnDataUpdated(RateLimitSnapshot limits)
    {
        // Finds stale IDs: if the cache holds A, B, C and the snapshot keys are A, C, D, only B is
        // left for removal.
        var currentIds = _sourceCache.Items.Select(s => s.RateLimitModelUniqueId).ToHashSet();
        currentIds.ExceptWith(limits.RateLimitDictionary.Keys);

        // Adding and removing happen in one edit, so the grid gets them as a single change set.
        _sourceCache.Edit(edit =>
        {
            edit.AddOrUpdate(limits.RateLimitDictionary.Values);
            edit.Remove(currentIds);
        });
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        DataGrid.Dispose();
        if (DataGrid.HeaderContent is IDisposable d)
            d.Dispose();

        rateLimitNanny.SubscribeToDataUpdated(SWSubscribeType.Unsubscribe, OnDataUpdated);
        return Task.CompletedTask;
    }
}

public class RateLimitNannyWidgetViewModel(RateLimitNannyViewModel content)
    : WidgetViewModel<RateLimitNannyViewModel>(content, Header)
{
    public new const string Header = "Rate Limits";

    protected override Task OnInitialized()
    {
        Content.DataGrid.Configure(x =>
            {
                x.ShowHeader = false;
                x.ShowToolbox = false;
                x.IsRowSmall = true;
            })
            .WithColumns(columns: SWRateLimitGridMetaData.Columns.All, visibleIds: [
                    SWRateLimitGridMetaData.Columns.ExchangeName,
                SWRateLimitGridMetaData.Columns.Topic,
                    SWRateLimitGridMetaData.Columns.Scope,
                SWRateLimitGridMetaData.Columns.UsedPercentage,
                SWRateLimitGridMetaData.Columns.Used,
                SWRateLimitGridMetaData.Columns.Limit,
                SWRateLimitGridMetaData.Columns.NumberOfMessagesInQueue,
                SWRateLimitGridMetaData.Columns.TimeStampUTC
            ])
            .WithGroups(
                SWRateLimitGridMetaData.Columns.ExchangeName,
                SWRateLimitGridMetaData.Columns.Scope
                )
            .WithSort((
                SWRateLimitGridMetaData.Columns.UsedPercentage,
                ListSortDirection.Descending));

        return base.OnInitialized();
    }
}
