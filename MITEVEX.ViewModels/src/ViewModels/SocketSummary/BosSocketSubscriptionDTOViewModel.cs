/*
 * Presents one socket subscription record as a grid row with plain, readable properties. A static
 * descriptor for each displayed column is taken once from
 * BosSocketSubscriptionGridMetaData.Columns. ApplyPresentationCore runs the base class's handling,
 * then copies each column's projected value into the property of the same name. The Observe
 * methods let callers follow single properties through PropertyObservable, keyed by property name.
 */
using ReactiveUI.Binding.Observables;
using MITEVEX.Models.DTO.Socket;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.SocketSummary;

/// <summary>
/// Rows are keyed by a string. The value type of each column descriptor matches the type of the
/// property it fills.
/// </summary>
public sealed class BosSocketSubscriptionDTOViewModel : VirtualizedRowViewModel<BosSocketSubscriptionDTO, string>
{
    /// <summary>
    /// These static fields are shared by all rows. They are read at type initialization, so the
    /// metadata columns must exist by then.
    /// </summary>
    private static readonly DisplayColumn<BosSocketSubscriptionDTO, string, string> __SubscriptionIdColumn = BosSocketSubscriptionGridMetaData.Columns.SubscriptionId;
    private static readonly DisplayColumn<BosSocketSubscriptionDTO, string, bool?> __MarkedForUnsubscriptionColumn = BosSocketSubscriptionGridMetaData.Columns.MarkedForUnsubscription;
    private static readonly DisplayColumn<BosSocketSubscriptionDTO, string, bool?> __IsPrivateColumn = BosSocketSubscriptionGridMetaData.Columns.IsPrivate;
    private static readonly DisplayColumn<BosSocketSubscriptionDTO, string, bool?> __IsActiveColumn = BosSocketSubscriptionGridMetaData.Columns.IsActive;
    private static readonly DisplayColumn<BosSocketSubscriptionDTO, string, int> __MessageCountColumn = BosSocketSubscriptionGridMetaData.Columns.MessageCount;
    private static readonly DisplayColumn<BosSocketSubscriptionDTO, string, DateTime> __LastMessageReceivedUTCColumn = BosSocketSubscriptionGridMetaData.Columns.LastMessageReceivedUTC;
    private static readonly DisplayColumn<BosSocketSubscriptionDTO, string, int> __ReSubscriptionCountColumn = BosSocketSubscriptionGridMetaData.Columns.ReSubscriptionCount;
    private static readonly DisplayColumn<BosSocketSubscriptionDTO, string, DateTime> __LastSubscriptionSentUTCColumn = BosSocketSubscriptionGridMetaData.Columns.LastSubscriptionSentUTC;
    private static readonly DisplayColumn<BosSocketSubscriptionDTO, string, DateTime> __LastActivatedUTCColumn = BosSocketSubscriptionGridMetaData.Columns.LastActivatedUTC;
    private static readonly DisplayColumn<BosSocketSubscriptionDTO, string, TimeSpan> __SubscriptionTimeColumn = BosSocketSubscriptionGridMetaData.Columns.SubscriptionTime;
    private static readonly DisplayColumn<BosSocketSubscriptionDTO, string, string> __SubscribeJsonColumn = BosSocketSubscriptionGridMetaData.Columns.SubscribeJson;
    private static readonly DisplayColumn<BosSocketSubscriptionDTO, string, string> __UnSubscribeJsonColumn = BosSocketSubscriptionGridMetaData.Columns.UnSubscribeJson;

    /// <summary>
    /// The setters are private, so values change only through ApplyPresentationCore.
    /// </summary>
    public string SubscriptionId { get; private set; }
    /// <summary>
    /// The three bool? columns can carry null, which is passed through unchanged.
    /// </summary>
    public bool? MarkedForUnsubscription { get; private set; }
    public bool? IsPrivate { get; private set; }
    public bool? IsActive { get; private set; }
    public int MessageCount { get; private set; }
    public DateTime LastMessageReceivedUTC { get; private set; }
    public int ReSubscriptionCount { get; private set; }
    public DateTime LastSubscriptionSentUTC { get; private set; }
    public DateTime LastActivatedUTC { get; private set; }
    public TimeSpan SubscriptionTime { get; private set; }
    public string SubscribeJson { get; private set; }
    public string UnSubscribeJson { get; private set; }

    /// <summary>
    /// Reads SubscriptionId through a static lambda that casts the source back to this row type, so
    /// no instance state is captured.
    /// </summary>
    public IObservable<string> ObserveSubscriptionId()
        => new PropertyObservable<string>(this, nameof(SubscriptionId), static source => ((BosSocketSubscriptionDTOViewModel)source).SubscriptionId, true);

    /// <summary>
    /// Follows MarkedForUnsubscription in the same way as the observer above. The remaining Observe
    /// methods differ only in property name and value type.
    /// </summary>
    public IObservable<bool?> ObserveMarkedForUnsubscription()
        => new PropertyObservable<bool?>(this, nameof(MarkedForUnsubscription), static source => ((BosSocketSubscriptionDTOViewModel)source).MarkedForUnsubscription, true);

    public IObservable<bool?> ObserveIsPrivate()
        => new PropertyObservable<bool?>(this, nameof(IsPrivate), static source => ((BosSocketSubscriptionDTOViewModel)source).IsPrivate, true);

    public IObservable<bool?> ObserveIsActive()
        => new PropertyObservable<bool?>(this, nameof(IsActive), static source => ((BosSocketSubscriptionDTOViewModel)source).IsActive, true);

    public IObservable<int> ObserveMessageCount()
        => new PropertyObservable<int>(this, nameof(MessageCount), static source => ((BosSocketSubscriptionDTOViewModel)source).MessageCount, true);

    /// <summary>
    /// The UTC suffix is passed through. The DateTime values are copied as received, without
    /// conversion.
    /// </summary>
    public IObservable<DateTime> ObserveLastMessageReceivedUTC()
        => new PropertyObservable<DateTime>(this, nameof(LastMessageReceivedUTC), static source => ((BosSocketSubscriptionDTOViewModel)source).LastMessageReceivedUTC, true);

    public IObservable<int> ObserveReSubscriptionCount()
        => new PropertyObservable<int>(this, nameof(ReSubscriptionCount), static source => ((BosSocketSubscriptionDTOViewModel)source).ReSubscriptionCount, true);

    public IObservable<DateTime> ObserveLastSubscriptionSentUTC()
        => new PropertyObservable<DateTime>(this, nameof(LastSubscriptionSentUTC), static source => ((BosSocketSubscriptionDTOViewModel)source).LastSubscriptionSentUTC, true);

    public IObservable<DateTime> ObserveLastActivatedUTC()
        => new PropertyObservable<DateTime>(this, nameof(LastActivatedUTC), static source => ((BosSocketSubscriptionDTOViewModel)source).LastActivatedUTC, true);

    /// <summary>
    /// SubscriptionTime is a TimeSpan, so observers receive a duration rather than a timestamp.
    /// </summary>
    public IObservable<TimeSpan> ObserveSubscriptionTime()
        => new PropertyObservable<TimeSpan>(this, nameof(SubscriptionTime), static source => ((BosSocketSubscriptionDTOViewModel)source).SubscriptionTime, true);

    /// <summary>
    /// The subscribe and unsubscribe JSON columns are copied as strings, without parsing.
    /// </summary>
    public IObservable<string> ObserveSubscribeJson()
        => new PropertyObservable<string>(this, nameof(SubscribeJson), static source => ((BosSocketSubscriptionDTOViewModel)source).SubscribeJson, true);

    public IObservable<string> ObserveUnSubscribeJson()
        => new PropertyObservable<string>(this, nameof(UnSubscribeJson), static source => ((BosSocketSubscriptionDTOViewModel)source).UnSubscribeJson, true);

    /// <summary>
    /// replacedInstance is only passed on to the base class. This override copies every column the
    /// same way either way.
    /// </summary>
    protected override void ApplyPresentationCore(RowPresentation<BosSocketSubscriptionDTO, string> projection, bool replacedInstance)
    {
        // The base class runs first, before the properties are refreshed from the projection.
        base.ApplyPresentationCore(projection, replacedInstance);
        // The properties are assigned in column order. Each value comes from the descriptor
        // matching its property.
        SubscriptionId = projection.GetProjectedValue(__SubscriptionIdColumn);
        MarkedForUnsubscription = projection.GetProjectedValue(__MarkedForUnsubscriptionColumn);
        IsPrivate = projection.GetProjectedValue(__IsPrivateColumn);
        IsActive = projection.GetProjectedValue(__IsActiveColumn);
        MessageCount = projection.GetProjectedValue(__MessageCountColumn);
        LastMessageReceivedUTC = projection.GetProjectedValue(__LastMessageReceivedUTCColumn);
        ReSubscriptionCount = projection.GetProjectedValue(__ReSubscriptionCountColumn);
        LastSubscriptionSentUTC = projection.GetProjectedValue(__LastSubscriptionSentUTCColumn);
        LastActivatedUTC = projection.GetProjectedValue(__LastActivatedUTCColumn);
        SubscriptionTime = projection.GetProjectedValue(__SubscriptionTimeColumn);
        SubscribeJson = projection.GetProjectedValue(__SubscribeJsonColumn);
        UnSubscribeJson = projection.GetProjectedValue(__UnSubscribeJsonColumn);
    }
}
