/*
 * Exposes one grid row of bot summary data, keyed by Guid, as read-only properties for binding.
 * ApplyPresentationCore passes the projection to the base class, then fills all eight properties
 * through the static DisplayColumn descriptors from UIBotRepresentationGridMetadata. Each Observe
 * method returns an IObservable that reads its named property from this instance.
 */
using System;
using global::MITEVEX.Models.EngineModels.Algos.Bots;
using global::MITEVEX.Models.UtilitiesModels;
using global::VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

/// <summary>
/// Guid is the row key type, and the RowPresentation and every DisplayColumn field here use that
/// same key.
/// </summary>
public sealed class UIBotRepresentationViewModel : VirtualizedRowViewModel<Models.UIBotRepresentation, Guid>
{
    public Guid BotGuid
    {
        get;
        private set;
    }

    /// <summary>
    /// Like State and OnlineStatus, this property shares its name with its type, which C# resolves
    /// by context.
    /// </summary>
    public BotName BotName
    {
        get;
        private set;
    }

    public BotState State
    {
        get;
        private set;
    }

    public OnlineStatus OnlineStatus
    {
        get;
        private set;
    }

    /// <summary>
    /// A plain int, so unlike the nullable numbers of the order row it cannot be empty.
    /// </summary>
    public int Legs
    {
        get;
        private set;
    }

    /// <summary>
    /// Exchanges and Symbols each arrive from their columns as a single string.
    /// </summary>
    public string Exchanges
    {
        get;
        private set;
    }

    public string Symbols
    {
        get;
        private set;
    }

    /// <summary>
    /// Nullable, so a row can have no start time. Unlike the string DateTime properties of the
    /// order and trade feedback rows, this is a real timestamp. DateTime means System.DateTime here
    /// because no member of this class has that name.
    /// </summary>
    public DateTime? Started
    {
        get;
        private set;
    }

    /// <summary>
    /// The literal must match the property name. The accessor casts source back to this class,
    /// which holds because this instance is passed in, and the remaining Observe methods repeat the
    /// same pattern.
    /// </summary>
    public IObservable<Guid> ObserveBotGuid()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<Guid>(this, "BotGuid", (source) =>
        {
            return ((UIBotRepresentationViewModel)(object)source).BotGuid;
        }, true);
    }

    public IObservable<BotName> ObserveBotName()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<BotName>(this, "BotName", (source) =>
        {
            return ((UIBotRepresentationViewModel)(object)source).BotName;
        }, true);
    }

    public IObservable<BotState> ObserveState()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<BotState>(this, "State", (source) =>
        {
            return ((UIBotRepresentationViewModel)(object)source).State;
        }, true);
    }

    public IObservable<OnlineStatus> ObserveOnlineStatus()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<OnlineStatus>(this, "OnlineStatus", (source) =>
        {
            return ((UIBotRepresentationViewModel)(object)source).OnlineStatus;
        }, true);
    }

    public IObservable<int> ObserveLegs()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<int>(this, "Legs", (source) =>
        {
            return ((UIBotRepresentationViewModel)(object)source).Legs;
        }, true);
    }

    public IObservable<string> ObserveExchanges()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "Exchanges", (source) =>
        {
            return ((UIBotRepresentationViewModel)(object)source).Exchanges;
        }, true);
    }

    public IObservable<string> ObserveSymbols()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "Symbols", (source) =>
        {
            return ((UIBotRepresentationViewModel)(object)source).Symbols;
        }, true);
    }

    public IObservable<DateTime?> ObserveStarted()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<DateTime?>(this, "Started", (source) =>
        {
            return ((UIBotRepresentationViewModel)(object)source).Started;
        }, true);
    }

    /// <summary>
    /// The base call comes before any property is set. Then all eight columns are copied, with each
    /// type argument matching its field's value type, for example int for __LegsColumn and
    /// DateTime? for __StartedColumn.
    /// </summary>
    protected override void ApplyPresentationCore(RowPresentation<Models.UIBotRepresentation, Guid> projection, bool replacedInstance)
    {
        base.ApplyPresentationCore(projection, replacedInstance);
        BotGuid = projection.GetProjectedValue<Guid>(__BotGuidColumn);
        BotName = projection.GetProjectedValue<BotName>(__BotNameColumn);
        State = projection.GetProjectedValue<BotState>(__StateColumn);
        OnlineStatus = projection.GetProjectedValue<OnlineStatus>(__OnlineStatusColumn);
        Legs = projection.GetProjectedValue<int>(__LegsColumn);
        Exchanges = projection.GetProjectedValue<string>(__ExchangesColumn);
        Symbols = projection.GetProjectedValue<string>(__SymbolsColumn);
        Started = projection.GetProjectedValue<DateTime?>(__StartedColumn);
    }

    /// <summary>
    /// Read once at type initialization from UIBotRepresentationGridMetadata.Columns and shared by
    /// every row instance.
    /// </summary>
    private static readonly DisplayColumn<Models.UIBotRepresentation, Guid, Guid> __BotGuidColumn = UIBotRepresentationGridMetadata.Columns.BotGuid;
    private static readonly DisplayColumn<Models.UIBotRepresentation, Guid, BotName> __BotNameColumn = UIBotRepresentationGridMetadata.Columns.BotName;
    private static readonly DisplayColumn<Models.UIBotRepresentation, Guid, BotState> __StateColumn = UIBotRepresentationGridMetadata.Columns.State;
    private static readonly DisplayColumn<Models.UIBotRepresentation, Guid, OnlineStatus> __OnlineStatusColumn = UIBotRepresentationGridMetadata.Columns.OnlineStatus;
    private static readonly DisplayColumn<Models.UIBotRepresentation, Guid, int> __LegsColumn = UIBotRepresentationGridMetadata.Columns.Legs;
    private static readonly DisplayColumn<Models.UIBotRepresentation, Guid, string> __ExchangesColumn = UIBotRepresentationGridMetadata.Columns.Exchanges;
    private static readonly DisplayColumn<Models.UIBotRepresentation, Guid, string> __SymbolsColumn = UIBotRepresentationGridMetadata.Columns.Symbols;
    private static readonly DisplayColumn<Models.UIBotRepresentation, Guid, DateTime?> __StartedColumn = UIBotRepresentationGridMetadata.Columns.Started;
}
