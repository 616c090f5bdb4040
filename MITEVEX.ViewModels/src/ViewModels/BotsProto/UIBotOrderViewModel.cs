/*
 * Exposes one grid row of bot order data, keyed by string, as read-only properties for binding.
 * The grid calls ApplyPresentationCore with a RowPresentation. The override passes it to the base
 * class first. It then reads each column through the static DisplayColumn descriptors taken from
 * UIBotOrderGridMetadata and stores the values in the privately settable properties. Each Observe
 * method returns an IObservable for one property, built from the property's name and an accessor
 * that reads the current value from this instance.
 */
using global::System;
using global::MITEVEX.Models.EngineModels;
using global::MITEVEX.WebService.Models;
using global::VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

/// <summary>
/// The second type argument, string, is the row key type, and it must agree with the key type of
/// every DisplayColumn field and of the RowPresentation passed to ApplyPresentationCore.
/// </summary>
public sealed class UIBotOrderViewModel : VirtualizedRowViewModel<Models.UIBotOrder, string>
{
    /// <summary>
    /// Set only in ApplyPresentationCore, like every property here, so each one keeps its last
    /// value until the next presentation is applied.
    /// </summary>
    public string RowKey
    {
        get;
        private set;
    }

    /// <summary>
    /// Inside this class the name DateTime means this string property, so any use of the
    /// System.DateTime type here has to be written with its namespace.
    /// </summary>
    public string DateTime
    {
        get;
        private set;
    }

    public string LegName
    {
        get;
        private set;
    }

    /// <summary>
    /// The property shares its name with its enum type, which C# allows; being nullable, it can
    /// hold no value for a row.
    /// </summary>
    public ExchangeName? ExchangeName
    {
        get;
        private set;
    }

    public string SymbolSW
    {
        get;
        private set;
    }

    public PositionSide? PositionSide
    {
        get;
        private set;
    }

    public OrderState? OrderState
    {
        get;
        private set;
    }

    /// <summary>
    /// Nullable, as are FilledQuantity and AveragePrice, so an absent number stays distinct from
    /// zero.
    /// </summary>
    public decimal? QuantityExchange
    {
        get;
        private set;
    }

    public string QuantityExchangeUnit
    {
        get;
        private set;
    }

    public decimal? FilledQuantity
    {
        get;
        private set;
    }

    public decimal? AveragePrice
    {
        get;
        private set;
    }

    /// <summary>
    /// The literal "RowKey" must match the property name exactly. The accessor casts source back to
    /// UIBotOrderViewModel, which holds because this instance is passed as the source. Every
    /// Observe method below follows the same pattern, so renaming a property means changing its
    /// literal as well.
    /// </summary>
    public IObservable<string> ObserveRowKey()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "RowKey", (source) =>
        {
            return ((UIBotOrderViewModel)(object)source).RowKey;
        }, true);
    }

    public IObservable<string> ObserveDateTime()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "DateTime", (source) =>
        {
            return ((UIBotOrderViewModel)(object)source).DateTime;
        }, true);
    }

    public IObservable<string> ObserveLegName()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "LegName", (source) =>
        {
            return ((UIBotOrderViewModel)(object)source).LegName;
        }, true);
    }

    public IObservable<ExchangeName?> ObserveExchangeName()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<ExchangeName?>(this, "ExchangeName", (source) =>
        {
            return ((UIBotOrderViewModel)(object)source).ExchangeName;
        }, true);
    }

    public IObservable<string> ObserveSymbolSW()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "SymbolSW", (source) =>
        {
            return ((UIBotOrderViewModel)(object)source).SymbolSW;
        }, true);
    }

    public IObservable<PositionSide?> ObservePositionSide()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<PositionSide?>(this, "PositionSide", (source) =>
        {
            return ((UIBotOrderViewModel)(object)source).PositionSide;
        }, true);
    }

    public IObservable<OrderState?> ObserveOrderState()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<OrderState?>(this, "OrderState", (source) =>
        {
            return ((UIBotOrderViewModel)(object)source).OrderState;
        }, true);
    }

    public IObservable<decimal?> ObserveQuantityExchange()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<decimal?>(this, "QuantityExchange", (source) =>
        {
            return ((UIBotOrderViewModel)(object)source).QuantityExchange;
        }, true);
    }

    public IObservable<string> ObserveQuantityExchangeUnit()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<string>(this, "QuantityExchangeUnit", (source) =>
        {
            return ((UIBotOrderViewModel)(object)source).QuantityExchangeUnit;
        }, true);
    }

    public IObservable<decimal?> ObserveFilledQuantity()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<decimal?>(this, "FilledQuantity", (source) =>
        {
            return ((UIBotOrderViewModel)(object)source).FilledQuantity;
        }, true);
    }

    public IObservable<decimal?> ObserveAveragePrice()
    {
        return new ReactiveUI.Binding.Observables.PropertyObservable<decimal?>(this, "AveragePrice", (source) =>
        {
            return ((UIBotOrderViewModel)(object)source).AveragePrice;
        }, true);
    }

    /// <summary>
    /// The base call runs before any property is read from the projection, and replacedInstance is
    /// used only in that call. After it, all eleven columns are copied in turn; none of the
    /// assignments depends on another, so their order carries no meaning.
    /// </summary>
    protected override void ApplyPresentationCore(RowPresentation<Models.UIBotOrder, string> projection, bool replacedInstance)
    {
        base.ApplyPresentationCore(projection, replacedInstance);
        // Each GetProjectedValue type argument matches the value type of its column field, for
        // example decimal? for __FilledQuantityColumn and string for __RowKeyColumn, so changing a
        // column's type means changing both places.
        RowKey = projection.GetProjectedValue<string>(__RowKeyColumn);
        DateTime = projection.GetProjectedValue<string>(__DateTimeColumn);
        LegName = projection.GetProjectedValue<string>(__LegNameColumn);
        ExchangeName = projection.GetProjectedValue<ExchangeName?>(__ExchangeNameColumn);
        SymbolSW = projection.GetProjectedValue<string>(__SymbolSWColumn);
        PositionSide = projection.GetProjectedValue<PositionSide?>(__PositionSideColumn);
        OrderState = projection.GetProjectedValue<OrderState?>(__OrderStateColumn);
        QuantityExchange = projection.GetProjectedValue<decimal?>(__QuantityExchangeColumn);
        QuantityExchangeUnit = projection.GetProjectedValue<string>(__QuantityExchangeUnitColumn);
        FilledQuantity = projection.GetProjectedValue<decimal?>(__FilledQuantityColumn);
        AveragePrice = projection.GetProjectedValue<decimal?>(__AveragePriceColumn);
    }

    /// <summary>
    /// Column descriptors are read once, when the type is initialized, from
    /// UIBotOrderGridMetadata.Columns, and every row instance then reads through these shared
    /// references; each field's generic arguments must match the metadata column it is assigned
    /// from.
    /// </summary>
    private static readonly DisplayColumn<Models.UIBotOrder, string, string> __RowKeyColumn = UIBotOrderGridMetadata.Columns.RowKey;
    private static readonly DisplayColumn<Models.UIBotOrder, string, string> __DateTimeColumn = UIBotOrderGridMetadata.Columns.DateTime;
    private static readonly DisplayColumn<Models.UIBotOrder, string, string> __LegNameColumn = UIBotOrderGridMetadata.Columns.LegName;
    private static readonly DisplayColumn<Models.UIBotOrder, string, ExchangeName?> __ExchangeNameColumn = UIBotOrderGridMetadata.Columns.ExchangeName;
    private static readonly DisplayColumn<Models.UIBotOrder, string, string> __SymbolSWColumn = UIBotOrderGridMetadata.Columns.SymbolSW;
    private static readonly DisplayColumn<Models.UIBotOrder, string, PositionSide?> __PositionSideColumn = UIBotOrderGridMetadata.Columns.PositionSide;
    private static readonly DisplayColumn<Models.UIBotOrder, string, OrderState?> __OrderStateColumn = UIBotOrderGridMetadata.Columns.OrderState;
    private static readonly DisplayColumn<Models.UIBotOrder, string, decimal?> __QuantityExchangeColumn = UIBotOrderGridMetadata.Columns.QuantityExchange;
    private static readonly DisplayColumn<Models.UIBotOrder, string, string> __QuantityExchangeUnitColumn = UIBotOrderGridMetadata.Columns.QuantityExchangeUnit;
    private static readonly DisplayColumn<Models.UIBotOrder, string, decimal?> __FilledQuantityColumn = UIBotOrderGridMetadata.Columns.FilledQuantity;
    private static readonly DisplayColumn<Models.UIBotOrder, string, decimal?> __AveragePriceColumn = UIBotOrderGridMetadata.Columns.AveragePrice;
}
