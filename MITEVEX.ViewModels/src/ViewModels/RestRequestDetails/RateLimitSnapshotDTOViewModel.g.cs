#nullable enable

using VirtualGrid.Common;
using MITEVEX.Models.DTO.Private;
using System;
using System.Buffers;
using System.Reactive.Linq;
using ReactiveUI.Binding;
using ReactiveUI.Binding.Observables;

namespace MITEVEX.ViewModels.ViewModels.RestRequestDetails;

public sealed class RateLimitSnapshotDTOViewModel : VirtualizedRowViewModel<RateLimitSnapshotDTO, string>
{
    private static readonly DisplayColumn<RateLimitSnapshotDTO, string, string> __RateLimitModelUniqueIdColumn = SWRateLimitGridMetaData.Columns.RateLimitModelUniqueId;
    public string RateLimitModelUniqueId { get; private set; }
    public IObservable<string> ObserveRateLimitModelUniqueId() => new PropertyObservable<string>(this, nameof(RateLimitModelUniqueId), source => ((RateLimitSnapshotDTOViewModel)source).RateLimitModelUniqueId, true);
    
    private static readonly DisplayColumn<RateLimitSnapshotDTO, string, string> __ScopeColumn = SWRateLimitGridMetaData.Columns.Scope;
    public string Scope { get; private set; }
    public IObservable<string> ObserveScope() => new PropertyObservable<string>(this, nameof(Scope), source => ((RateLimitSnapshotDTOViewModel)source).Scope, true);
    
    private static readonly DisplayColumn<RateLimitSnapshotDTO, string, string> __ScopeIdColumn = SWRateLimitGridMetaData.Columns.ScopeId;
    public string ScopeId { get; private set; }
    public IObservable<string> ObserveScopeId() => new PropertyObservable<string>(this, nameof(ScopeId), source => ((RateLimitSnapshotDTOViewModel)source).ScopeId, true);
    
    private static readonly DisplayColumn<RateLimitSnapshotDTO, string, string> __RequestorIdColumn = SWRateLimitGridMetaData.Columns.RequestorId;
    public string RequestorId { get; private set; }
    public IObservable<string> ObserveRequestorId() => new PropertyObservable<string>(this, nameof(RequestorId), source => ((RateLimitSnapshotDTOViewModel)source).RequestorId, true);
    
    private static readonly DisplayColumn<RateLimitSnapshotDTO, string, string> __TopicColumn = SWRateLimitGridMetaData.Columns.Topic;
    public string Topic { get; private set; }
    public IObservable<string> ObserveTopic() => new PropertyObservable<string>(this, nameof(Topic), source => ((RateLimitSnapshotDTOViewModel)source).Topic, true);
    
    private static readonly DisplayColumn<RateLimitSnapshotDTO, string, MITEVEX.WebService.Models.ExchangeName?> __ExchangeNameColumn = SWRateLimitGridMetaData.Columns.ExchangeName;
    public MITEVEX.WebService.Models.ExchangeName? ExchangeName { get; private set; }
    public IObservable<MITEVEX.WebService.Models.ExchangeName?> ObserveExchangeName() => new PropertyObservable<MITEVEX.WebService.Models.ExchangeName?>(this, nameof(ExchangeName), source => ((RateLimitSnapshotDTOViewModel)source).ExchangeName, true);
    
    private static readonly DisplayColumn<RateLimitSnapshotDTO, string, DateTime?> __TimeStampUTCColumn = SWRateLimitGridMetaData.Columns.TimeStampUTC;
    public DateTime? TimeStampUTC { get; private set; }
    public IObservable<DateTime?> ObserveTimeStampUTC() => new PropertyObservable<DateTime?>(this, nameof(TimeStampUTC), source => ((RateLimitSnapshotDTOViewModel)source).TimeStampUTC, true);
    
    private static readonly DisplayColumn<RateLimitSnapshotDTO, string, int?> __LimitColumn = SWRateLimitGridMetaData.Columns.Limit;
    public int? Limit { get; private set; }
    public IObservable<int?> ObserveLimit() => new PropertyObservable<int?>(this, nameof(Limit), source => ((RateLimitSnapshotDTOViewModel)source).Limit, true);
    
    private static readonly DisplayColumn<RateLimitSnapshotDTO, string, int?> __UsedColumn = SWRateLimitGridMetaData.Columns.Used;
    public int? Used { get; private set; }
    public IObservable<int?> ObserveUsed() => new PropertyObservable<int?>(this, nameof(Used), source => ((RateLimitSnapshotDTOViewModel)source).Used, true);
    
    private static readonly DisplayColumn<RateLimitSnapshotDTO, string, int?> __AvailableColumn = SWRateLimitGridMetaData.Columns.Available;
    public int? Available { get; private set; }
    public IObservable<int?> ObserveAvailable() => new PropertyObservable<int?>(this, nameof(Available), source => ((RateLimitSnapshotDTOViewModel)source).Available, true);
    
    private static readonly DisplayColumn<RateLimitSnapshotDTO, string, int?> __NumberOfMessagesInQueueColumn = SWRateLimitGridMetaData.Columns.NumberOfMessagesInQueue;
    public int? NumberOfMessagesInQueue { get; private set; }
    public IObservable<int?> ObserveNumberOfMessagesInQueue() => new PropertyObservable<int?>(this, nameof(NumberOfMessagesInQueue), source => ((RateLimitSnapshotDTOViewModel)source).NumberOfMessagesInQueue, true);
    
    private static readonly DisplayColumn<RateLimitSnapshotDTO, string, decimal?> __UsedPercentageColumn = SWRateLimitGridMetaData.Columns.UsedPercentage;
    public decimal? UsedPercentage { get; private set; }
    public IObservable<decimal?> ObserveUsedPercentage() => new PropertyObservable<decimal?>(this, nameof(UsedPercentage), source => ((RateLimitSnapshotDTOViewModel)source).UsedPercentage, true);

    protected override void ApplyPresentationCore(
        RowPresentation<RateLimitSnapshotDTO, string> projection,
        bool replacedInstance)
    {
        base.ApplyPresentationCore(projection, replacedInstance);
        RateLimitModelUniqueId = projection.GetProjectedValue(__RateLimitModelUniqueIdColumn);
        Scope = projection.GetProjectedValue(__ScopeColumn);
        ScopeId = projection.GetProjectedValue(__ScopeIdColumn);
        RequestorId = projection.GetProjectedValue(__RequestorIdColumn);
        Topic = projection.GetProjectedValue(__TopicColumn);
        ExchangeName = projection.GetProjectedValue(__ExchangeNameColumn);
        TimeStampUTC = projection.GetProjectedValue(__TimeStampUTCColumn);
        Limit = projection.GetProjectedValue(__LimitColumn);
        Used = projection.GetProjectedValue(__UsedColumn);
        Available = projection.GetProjectedValue(__AvailableColumn);
        NumberOfMessagesInQueue = projection.GetProjectedValue(__NumberOfMessagesInQueueColumn);
        UsedPercentage = projection.GetProjectedValue(__UsedPercentageColumn);
    }
}
