/*
 * Backs an editor for a simulated exchange instrument by mirroring each field of a
 * SimExchangeInstrumentConfiguration as an observable property the UI can bind to. LoadFrom copies
 * a configuration into the properties, and Build creates a new configuration from their current
 * values. The supported time-in-force list is split into four independent flags on load and
 * rebuilt from them on build. The constructor loads a default-constructed configuration, so a new
 * editor starts with that type's defaults.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Engine.Exchanges.SimExchange;
using MITEVEX.Models.EngineModels;

namespace BriveZa.DevTools.ViewModels.SimExchange;

public partial class SimExchangeInstrumentEditorViewModel : ObservableObject
{
    /// <summary>
    /// Neither LoadFrom nor Build reads or writes this flag, so it keeps its value when a
    /// configuration is loaded and is not part of the built result.
    /// </summary>
    [ObservableProperty] private bool _currenciesEditable = true;
    [ObservableProperty] private string _baseCurrency;
    [ObservableProperty] private string _quoteCurrency;
    [ObservableProperty] private string _settlementCurrency;
    [ObservableProperty] private decimal _minQuantity;
    [ObservableProperty] private decimal _maxQuantityLimit;
    [ObservableProperty] private decimal _maxQuantityMarket;
    [ObservableProperty] private decimal _priceStepSize;
    [ObservableProperty] private bool _postOnlySupported;
    [ObservableProperty] private bool _marketOrdersSupported;
    [ObservableProperty] private bool _canDoNativeAmendOrder;
    [ObservableProperty] private bool _canCancelAdvancedOrder;
    [ObservableProperty] private bool _marginModeRequired;
    [ObservableProperty] private bool _reduceOnlyMarketSupported;
    // Flat checkboxes for the time-in-force options, bridged to the
    // SupportedTimeInForce list when building.
    [ObservableProperty] private bool _supportsGTC;
    [ObservableProperty] private bool _supportsFOK;
    [ObservableProperty] private bool _supportsIOC;
    [ObservableProperty] private bool _supportsGTD;

    public SimExchangeInstrumentEditorViewModel()
    {
        // Seeding from a default-constructed configuration keeps the editor's starting values the
        // same as that type's own defaults.
        SetDefaults();
    }

    public void SetDefaults()
    {
        LoadFrom(new SimExchangeInstrumentConfiguration());
    }

    /// <summary>
    /// Overwrites every editable property except CurrenciesEditable, so loading a second
    /// configuration fully replaces the first.
    /// </summary>
    public void LoadFrom(SimExchangeInstrumentConfiguration config)
    {
        BaseCurrency = config.BaseCurrency;
        QuoteCurrency = config.QuoteCurrency;
        SettlementCurrency = config.SettlementCurrency;
        MinQuantity = config.MinQuantity;
        MaxQuantityLimit = config.MaxQuantityLimit;
        MaxQuantityMarket = config.MaxQuantityMarket;
        PriceStepSize = config.PriceStepSize;
        PostOnlySupported = config.PostOnlySupported;
        MarketOrdersSupported = config.MarketOrdersSupported;
        CanDoNativeAmendOrder = config.CanDoNativeAmendOrder;
        CanCancelAdvancedOrder = config.CanCancelAdvancedOrder;
        MarginModeRequired = config.MarginModeRequired;
        ReduceOnlyMarketSupported = config.ReduceOnlyMarketSupported;
        // Only these four time-in-force values are kept; any other value in the list is lost on a
        // load and build round trip, and duplicates collapse into a single flag.
        SupportsGTC = config.SupportedTimeInForce.Contains(TimeInForce.GoodTillCancel);
        SupportsFOK = config.SupportedTimeInForce.Contains(TimeInForce.FillOrKill);
        SupportsIOC = config.SupportedTimeInForce.Contains(TimeInForce.ImmediateOrCancel);
        SupportsGTD = config.SupportedTimeInForce.Contains(TimeInForce.GoodTillDate);
    }

    public SimExchangeInstrumentConfiguration Build()
    {
        // A new list and configuration are made on each call. The order is always GTC, FOK, IOC,
        // GTD, whatever order was loaded: loading [IOC, GTC] builds [GTC, IOC]. With no flags set,
        // the list is empty, not null.
        var timeInForce = new List<TimeInForce>();
        if (SupportsGTC) timeInForce.Add(TimeInForce.GoodTillCancel);
        if (SupportsFOK) timeInForce.Add(TimeInForce.FillOrKill);
        if (SupportsIOC) timeInForce.Add(TimeInForce.ImmediateOrCancel);
        if (SupportsGTD) timeInForce.Add(TimeInForce.GoodTillDate);

        return new SimExchangeInstrumentConfiguration
        {
            BaseCurrency = BaseCurrency,
            QuoteCurrency = QuoteCurrency,
            SettlementCurrency = SettlementCurrency,
            MinQuantity = MinQuantity,
            MaxQuantityLimit = MaxQuantityLimit,
            MaxQuantityMarket = MaxQuantityMarket,
            PriceStepSize = PriceStepSize,
            PostOnlySupported = PostOnlySupported,
            MarketOrdersSupported = MarketOrdersSupported,
            CanDoNativeAmendOrder = CanDoNativeAmendOrder,
            CanCancelAdvancedOrder = CanCancelAdvancedOrder,
            MarginModeRequired = MarginModeRequired,
            ReduceOnlyMarketSupported = ReduceOnlyMarketSupported,
            SupportedTimeInForce = timeInForce
        };
    }
}
