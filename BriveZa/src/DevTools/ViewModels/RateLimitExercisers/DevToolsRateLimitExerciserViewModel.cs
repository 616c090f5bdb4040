/*
 * Hosts the rate limit exerciser dev tool. It lists the exchanges loaded in the subway, and when
 * the user picks one it builds that exchange's exerciser view model, with a functional tester and,
 * for most exchanges, the market data provider taken from the chosen exchange. It also mirrors the
 * chosen exchange's ShouldConsumeRateLimitsAndWait flag into a checkbox and writes changes back.
 * The two change handlers share _selectedSWExchange, which the selection handler must set before
 * it updates the checkbox. Errors in the selection handler are logged and leave no exerciser
 * shown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.ViewModels.ViewModels.DevTools;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.Binance;
using MITEVEX.Engine.Exchanges.Bybit;
using MITEVEX.Engine.Exchanges.Coinbase;
using MITEVEX.Engine.Exchanges.Deribit;
using MITEVEX.Engine.Exchanges.HyperLiquid;
using MITEVEX.Engine.Exchanges.KrakenSpot;
using MITEVEX.Engine.Exchanges.Lighter;
using MITEVEX.Engine.Exchanges.OKX;
using MITEVEX.Engine.Exchanges.UPbit;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriveZa.DevTools.ViewModels.RateLimitExercisers;

[DevToolName("Rate Limit Exercisers")]
public partial class DevToolsRateLimitExerciserViewModel : DevToolViewModelBase
{
    /// <summary>
    /// Passed unchanged into every functional tester built on selection, together with
    /// _currencyConverter.
    /// </summary>
    private IExecutionAlgoHelper _executionAlgoHelper;
    readonly SWFunnel? _swFunnel;
    readonly ITheCurrencyConverter? _currencyConverter;
    /// <summary>
    /// The last exchange successfully picked; the checkbox handler writes toggles to this
    /// exchange's requestor.
    /// </summary>
    SWExchangeBase? _selectedSWExchange;

    /// <summary>
    /// Setting it from the UI runs OnSelectedExchangeChanged through the generated setter.
    /// </summary>
    [ObservableProperty]
    ExchangeName _selectedExchange;

    /// <summary>
    /// The setter is private, so only the selection handler replaces or clears the exerciser.
    /// </summary>
    [ObservableProperty]
    public partial ViewModelBase? SelectedRateLimitExerciser { get; private set; }

    [ObservableProperty]
    bool _shouldConsumeRateLimitsAndWaitChecked;

    public override bool ShowAsDialog => false;

    public List<ExchangeName> ExchangeNames { get; }

    public DevToolsRateLimitExerciserViewModel(SWFunnel swFunnel, IExecutionAlgoHelper executionAlgoHelper, ITheCurrencyConverter currencyConverter) : base()
    {
        _swFunnel = swFunnel;
        _currencyConverter = currencyConverter;
        // Distinct so an exchange loaded more than once appears once; the list is built only here
        // in the constructor, so exchanges loaded later are not offered.
        ExchangeNames = DesktopServices.Subway.GetLoadedSWExchanges().Select(x => x.SWExchangeInfo.KeyDTO.ExchangeName).Distinct().ToList();
        _executionAlgoHelper = executionAlgoHelper;
    }

    partial void OnSelectedExchangeChanged(ExchangeName value)
    {
        try
        {
            // Cleared first so that an unsupported exchange, a missing match or a thrown exception
            // leaves no exerciser from the previous choice.
            SelectedRateLimitExerciser = null;

            // Every loaded instance with that name, in the order the subway returns them.
            var selectedExchange = DesktopServices.Subway.GetLoadedSWExchanges().Where(x => x.SWExchangeInfo.KeyDTO.ExchangeName == value).ToList();

            var exchange = selectedExchange.FirstOrDefault();
            // A second loaded instance of the same exchange, or null when only one is loaded; only
            // the Binance and Bybit exercisers receive it.
            var ixnorenExchange = selectedExchange.Skip(1).FirstOrDefault();

            SWExchangeBase? ixnorenExchangeBase = null;
            if (ixnorenExchange is SWExchangeBase secondSWExchange)
            {
                ixnorenExchangeBase = secondSWExchange;
            }

            if (exchange is SWExchangeBase swExchangeBase)
            {
                // Must be assigned before the checkbox below: setting
                // ShouldConsumeRateLimitsAndWaitChecked fires its change handler, which writes to
                // _selectedSWExchange, so with the old exchange still stored the new value would
                // land on the wrong requestor.
                _selectedSWExchange = swExchangeBase;
                // The generated setter fires the handler only when the value differs, and the
                // handler then writes back the same value just read, so loading the state does not
                // change it.
                ShouldConsumeRateLimitsAndWaitChecked = swExchangeBase.PrivateExchange.Requestor.SyncContext.ShouldConsumeRateLimitsAndWait;

                // Exchange names with no case here leave SelectedRateLimitExerciser null.
                switch (value)
                {
                    case ExchangeName.BINANCE:
                        // The direct cast throws InvalidCastException if the provider is of
                        // another type; the catch logs it and no exerciser is shown.
                        var binanceMarketDataProvider = (BinanceMarketDataProvider)swExchangeBase.PrivateExchange.MarketDataProviderBase;
                        var binanceFunctionalTester = new BinanceFunctionalTester(exchange, GlobalServices.Logger, _executionAlgoHelper, _currencyConverter);
                        SelectedRateLimitExerciser = new BinanceRateLimitExerciserViewModel(swExchangeBase, _swFunnel, binanceFunctionalTester, binanceMarketDataProvider, ixnorenExchangeBase);
                        break;
                    case ExchangeName.BITGET:
                        // The BitGet exerciser needs the subway as the concrete SubWay type; if
                        // DesktopServices.Subway is anything else, no exerciser is created.
                        if(DesktopServices.Subway is MITEVEX.Engine.Exchanges.SubWay subway)
                            SelectedRateLimitExerciser = new BitGetRateLimitExerciserViewModel(swExchangeBase, subway);
                        break;
                    case ExchangeName.BYBIT:
                        var bybitMarketDataProvider = (BybitMarketDataProvider)swExchangeBase.PrivateExchange.MarketDataProviderBase;
                        var bybitFunctionalTester = new BybitFunctionalTester(exchange, GlobalServices.Logger, _executionAlgoHelper, _currencyConverter);
                        SelectedRateLimitExerciser = new BybitRateLimitExerciserViewModel(swExchangeBase, _swFunnel, bybitFunctionalTester, bybitMarketDataProvider, ixnorenExchangeBase);
                        break;
                    case ExchangeName.COINBASE:
                        var coinbaseMarketDataProvider = (CoinbaseMarketDataProvider)swExchangeBase.PrivateExchange.MarketDataProviderBase;
                        var coinbaseFunctionalTester = new CoinbaseFunctionalTester(exchange, GlobalServices.Logger, _executionAlgoHelper, _currencyConverter);
                        SelectedRateLimitExerciser = new CoinbaseRateLimitExerciserViewModel(swExchangeBase, _swFunnel, coinbaseFunctionalTester, coinbaseMarketDataProvider);
                        break;
                    case ExchangeName.DERIBIT:
                        var deribitMarketDataProvider = (DeribitMarketDataProvider)swExchangeBase.PrivateExchange.MarketDataProviderBase;
                        var deribitFunctionalTester = new DeribitFunctionalTester(exchange, GlobalServices.Logger, _executionAlgoHelper, _currencyConverter);
                        // No second instance is passed for Deribit, only the first match, the
                        // funnel, the tester and the provider cast above.
                        SelectedRateLimitExerciser = new DeribitRateLimitExerciserViewModel(swExchangeBase, _swFunnel, deribitFunctionalTester,deribitMarketDataProvider);
                        break;
                    case ExchangeName.HYPERLIQUID:
                        var hyperLiquidMarketDataProvider = (HyperLiquidMarketDataProvider)swExchangeBase.PrivateExchange.MarketDataProviderBase;
                        var hyperLiquidFunctionalTester = new HyperLiquidFunctionalTester(exchange, GlobalServices.Logger, _executionAlgoHelper, _currencyConverter);
                        SelectedRateLimitExerciser = new HyperLiquidRateLimitExerciserViewModel(swExchangeBase, _swFunnel, hyperLiquidFunctionalTester, hyperLiquidMarketDataProvider);
                        break;
                    case ExchangeName.KRAKEN_SPOT:
                        var krakenSpotMarketDataProvider = (KrakenSpotMarketDataProvider)swExchangeBase.PrivateExchange.MarketDataProviderBase;
                        var krakenSpotFunctionalTester = new KrakenSpotFunctionalTester(exchange, GlobalServices.Logger, _executionAlgoHelper, _currencyConverter);
                        SelectedRateLimitExerciser = new KrakenRateLimitExerciserViewModel(swExchangeBase, _swFunnel, krakenSpotFunctionalTester, krakenSpotMarketDataProvider);
                        break;
                    case ExchangeName.LIGHTER:
                        // Lighter is the only case built without a market data provider.
                        var lighterFunctionalTester = new LighterFunctionalTester(exchange, GlobalServices.Logger, _executionAlgoHelper, _currencyConverter);
                        SelectedRateLimitExerciser = new LighterRateLimitExerciserViewModel(swExchangeBase, _swFunnel, lighterFunctionalTester);
                        break;
                    case ExchangeName.OKX:
                        var okxMarketDataProvider = (OKXMarketDataProvider)swExchangeBase.PrivateExchange.MarketDataProviderBase;
                        var okxFunctionalTester = new OKXFunctionalTester(exchange, GlobalServices.Logger, _executionAlgoHelper, _currencyConverter);
                        SelectedRateLimitExerciser = new OKXRateLimitExerciserViewModel(swExchangeBase, _swFunnel, okxFunctionalTester, okxMarketDataProvider);
                        break;
                    case ExchangeName.UPBIT:
                        var upbitMarketDataProvider = (UPbitMarketDataProvider)swExchangeBase.PrivateExchange.MarketDataProviderBase;
                        var upbitFunctionalTester = new UPbitFunctionalTester(exchange, GlobalServices.Logger, _executionAlgoHelper, _currencyConverter);
                        SelectedRateLimitExerciser = new UPbitRateLimitExerciserViewModel(swExchangeBase, _swFunnel, upbitFunctionalTester, upbitMarketDataProvider);
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            // This partial method is synchronous, so the logging task is started and discarded
            // rather than awaited.
            _ = GlobalServices.Logger.Error(ex, nameof(OnSelectedExchangeChanged));
        }
    }

    partial void OnShouldConsumeRateLimitsAndWaitCheckedChanged(bool value)
    {
        try
        {
            var exchange = _selectedSWExchange;

            // Before any exchange has been picked there is no requestor to write to.
            if (exchange is null)
                return;

            // Sets the flag directly on the selected exchange's requestor sync context; no other
            // exchange is touched.
            exchange.PrivateExchange.Requestor.SyncContext.ShouldConsumeRateLimitsAndWait = value;
        }
        catch (Exception ex)
        {
            _ = GlobalServices.Logger.Error(ex, nameof(OnShouldConsumeRateLimitsAndWaitCheckedChanged));
        }
    }
    
}
