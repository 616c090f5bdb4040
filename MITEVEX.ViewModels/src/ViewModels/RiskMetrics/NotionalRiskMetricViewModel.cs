/*
 * Represents one string-keyed row of a virtualized risk-metric grid, mirroring twelve column
 * values of a NotionalRiskMetric as plain properties. Each time the grid applies a row
 * presentation, ApplyPresentationCore first lets the base class handle it, then reads every value
 * from the projection through a statically cached column descriptor and assigns it. The Observe
 * methods wrap ReactiveUI's WhenAnyValue so views can subscribe to each column separately.
 */
using System;
using VirtualGrid.Common;
using ReactiveUI;
using MITEVEX.Models.DTO.Private;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.RiskMetrics;

public sealed class NotionalRiskMetricViewModel : VirtualizedRowViewModel<NotionalRiskMetric, string>
{
    /// <summary>
    /// Descriptors are read once per type from SWRiskMetricGridMetaData and shared by every row.
    /// Their third type argument matches the type of the property that GetProjectedValue fills for
    /// that column.
    /// </summary>
    private static readonly DisplayColumn<NotionalRiskMetric, string, string> __ApiKeyUniqueIdColumn = SWRiskMetricGridMetaData.Columns.ApiKeyUniqueId;
    private static readonly DisplayColumn<NotionalRiskMetric, string, string> __AccountNameColumn = SWRiskMetricGridMetaData.Columns.AccountName;
    private static readonly DisplayColumn<NotionalRiskMetric, string, ExchangeName?> __ExchangeColumn = SWRiskMetricGridMetaData.Columns.Exchange;
    private static readonly DisplayColumn<NotionalRiskMetric, string, decimal> __CustomLeverageNumberColumn = SWRiskMetricGridMetaData.Columns.CustomLeverageNumber;
    private static readonly DisplayColumn<NotionalRiskMetric, string, CurrencyValue> __DerivativeNotionalColumn = SWRiskMetricGridMetaData.Columns.DerivativeNotional;
    private static readonly DisplayColumn<NotionalRiskMetric, string, CurrencyValue> __UPnLColumn = SWRiskMetricGridMetaData.Columns.UPnL;
    private static readonly DisplayColumn<NotionalRiskMetric, string, CurrencyValue> __SpotBalanceColumn = SWRiskMetricGridMetaData.Columns.SpotBalance;
    private static readonly DisplayColumn<NotionalRiskMetric, string, CurrencyValue> __StableBalanceColumn = SWRiskMetricGridMetaData.Columns.StableBalance;
    private static readonly DisplayColumn<NotionalRiskMetric, string, CurrencyValue> __FiatBalanceColumn = SWRiskMetricGridMetaData.Columns.FiatBalance;
    private static readonly DisplayColumn<NotionalRiskMetric, string, decimal> __CrossMarginRatioColumn = SWRiskMetricGridMetaData.Columns.CrossMarginRatio;
    private static readonly DisplayColumn<NotionalRiskMetric, string, CurrencyValue> __CrossMaintenanceMarginColumn = SWRiskMetricGridMetaData.Columns.CrossMaintenanceMargin;
    private static readonly DisplayColumn<NotionalRiskMetric, string, decimal> __CrossAccountLeverageColumn = SWRiskMetricGridMetaData.Columns.CrossAccountLeverage;

    /// <summary>
    /// default! only silences nullable warnings. Until the first presentation is applied, these
    /// properties hold their type's default: null for the strings and 0 for the decimals.
    /// </summary>
    public string ApiKeyUniqueId { get; private set; } = default!;

    public string AccountName { get; private set; } = default!;

    /// <summary>
    /// Nullable, so a row can carry no exchange. It also starts as null before any presentation is
    /// applied.
    /// </summary>
    public ExchangeName? Exchange { get; private set; } = default!;

    public decimal CustomLeverageNumber { get; private set; } = default!;

    public CurrencyValue DerivativeNotional { get; private set; } = default!;

    public CurrencyValue UPnL { get; private set; } = default!;

    public CurrencyValue SpotBalance { get; private set; } = default!;

    public CurrencyValue StableBalance { get; private set; } = default!;

    public CurrencyValue FiatBalance { get; private set; } = default!;

    public decimal CrossMarginRatio { get; private set; } = default!;

    public CurrencyValue CrossMaintenanceMargin { get; private set; } = default!;

    public decimal CrossAccountLeverage { get; private set; } = default!;

    /// <summary>
    /// WhenAnyValue emits the current value on subscription, so a view that subscribes before the
    /// first presentation first sees the default value.
    /// </summary>
    public IObservable<string> ObserveApiKeyUniqueId() => this.WhenAnyValue(source => source.ApiKeyUniqueId);

    public IObservable<string> ObserveAccountName() => this.WhenAnyValue(source => source.AccountName);

    public IObservable<ExchangeName?> ObserveExchange() => this.WhenAnyValue(source => source.Exchange);

    public IObservable<decimal> ObserveCustomLeverageNumber() => this.WhenAnyValue(source => source.CustomLeverageNumber);

    public IObservable<CurrencyValue> ObserveDerivativeNotional() => this.WhenAnyValue(source => source.DerivativeNotional);

    public IObservable<CurrencyValue> ObserveUPnL() => this.WhenAnyValue(source => source.UPnL);

    public IObservable<CurrencyValue> ObserveSpotBalance() => this.WhenAnyValue(source => source.SpotBalance);

    public IObservable<CurrencyValue> ObserveStableBalance() => this.WhenAnyValue(source => source.StableBalance);

    public IObservable<CurrencyValue> ObserveFiatBalance() => this.WhenAnyValue(source => source.FiatBalance);

    public IObservable<decimal> ObserveCrossMarginRatio() => this.WhenAnyValue(source => source.CrossMarginRatio);

    public IObservable<CurrencyValue> ObserveCrossMaintenanceMargin() => this.WhenAnyValue(source => source.CrossMaintenanceMargin);

    public IObservable<decimal> ObserveCrossAccountLeverage() => this.WhenAnyValue(source => source.CrossAccountLeverage);

    /// <summary>
    /// replacedInstance is only passed on to the base. Every column is reassigned on each call,
    /// whether or not the underlying instance changed.
    /// </summary>
    protected override void ApplyPresentationCore(RowPresentation<NotionalRiskMetric, string> projection, bool replacedInstance)
    {
        // The base runs before any column property is written, so its handling of the projection
        // is done before these values change.
        base.ApplyPresentationCore(projection, replacedInstance);
        // Each line pairs one static descriptor with its matching property. Adding a column needs
        // a descriptor, a property, an Observe method and a line here, or the new property stays
        // at its default.
        ApiKeyUniqueId = projection.GetProjectedValue(__ApiKeyUniqueIdColumn);
        AccountName = projection.GetProjectedValue(__AccountNameColumn);
        Exchange = projection.GetProjectedValue(__ExchangeColumn);
        CustomLeverageNumber = projection.GetProjectedValue(__CustomLeverageNumberColumn);
        DerivativeNotional = projection.GetProjectedValue(__DerivativeNotionalColumn);
        UPnL = projection.GetProjectedValue(__UPnLColumn);
        SpotBalance = projection.GetProjectedValue(__SpotBalanceColumn);
        StableBalance = projection.GetProjectedValue(__StableBalanceColumn);
        FiatBalance = projection.GetProjectedValue(__FiatBalanceColumn);
        CrossMarginRatio = projection.GetProjectedValue(__CrossMarginRatioColumn);
        CrossMaintenanceMargin = projection.GetProjectedValue(__CrossMaintenanceMarginColumn);
        CrossAccountLeverage = projection.GetProjectedValue(__CrossAccountLeverageColumn);
    }
}
