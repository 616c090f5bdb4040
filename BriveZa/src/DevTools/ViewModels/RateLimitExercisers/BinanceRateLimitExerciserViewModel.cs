/*
 * A developer tool that sends Binance requests to test rate limits, either as a single call or as
 * a burst of concurrent calls. SelectedBinanceMode is an index into BinanceModes and picks the
 * USDT-margined, coin-margined or spot endpoint or symbol. Each command starts its work on the
 * thread pool with Task.Run and returns at once; the task is kept only in a local, so failures
 * reach the user only through GlobalServices.Logger. Burst sizes come from the observable
 * properties NumberOfPublicCalls and NumberOfOrderPlacementCalls. Cancelling reads the active
 * orders from the first exchange and sends them through the funnel, and the second-account burst
 * uses that account's own market data provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.Binance;
using MITEVEX.Engine.Exchanges.TradeTesting;
using MITEVEX.Models.DTO;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;

namespace BriveZa.DevTools.ViewModels.RateLimitExercisers;

public partial class BinanceRateLimitExerciserViewModel : ViewModelBase
{
    /// <summary>
    /// Provider for the public ticker and funding-history calls made by the single-call command,
    /// the first-account burst and the funding burst.
    /// </summary>
    private readonly BinanceMarketDataProvider _binanceMarketDataProvider;

    /// <summary>
    /// First account; when it is null, CancelAllActiveOrders and BurstTimesTwoAccount1 return
    /// without sending anything.
    /// </summary>
    private readonly SWExchangeBase? _swExchange;
    /// <summary>
    /// Second account; its Binance provider is read from PrivateExchange.MarketDataProviderBase
    /// when the second burst runs.
    /// </summary>
    private readonly SWExchangeBase? _swExchangeAccount2;
    /// <summary>
    /// Route for cancel requests; when it is null, CancelAllActiveOrders does nothing.
    /// </summary>
    private readonly SWFunnel? _swFunnel;
    private readonly BinanceFunctionalTester _functionalTester;

    /// <summary>
    /// Size of every public-call burst, the funding-history burst included; zero or a negative
    /// value adds no tasks, and Task.WhenAll over an empty list completes at once.
    /// </summary>
    [ObservableProperty] private int numberOfPublicCalls = 50;
    /// <summary>
    /// Orders per burst in PlaceManyOTMLongRequest; it is also the list's initial capacity, so a
    /// negative value makes the List constructor throw, and that exception is caught and logged.
    /// </summary>
    [ObservableProperty] private int numberOfOrderPlacementCalls = 8;

    /// <summary>
    /// The order of the entries matters, because the switch cases 0, 1 and 2 in every method map to
    /// these positions.
    /// </summary>
    [ObservableProperty] 
    public partial List<string> BinanceModes { get; private set; } = ["USDT-Margined", "Coin-Margined", "Spot"];
    
    /// <summary>
    /// Any value outside 0 to 2 matches no case, so the single-call commands send nothing and the
    /// burst loops add no tasks.
    /// </summary>
    [ObservableProperty] 
    private int selectedBinanceMode;
    
    public BinanceRateLimitExerciserViewModel(SWExchangeBase? swExchange, SWFunnel? swFunnel, 
        BinanceFunctionalTester functionalTester,
        BinanceMarketDataProvider marketDataProvider, SWExchangeBase? swExchangeAccount2)
    {
        _binanceMarketDataProvider = marketDataProvider;
        _swExchange = swExchange;
        _swFunnel = swFunnel;
        _functionalTester = functionalTester;
        _swExchangeAccount2 = swExchangeAccount2;

        #region Command Initializers

        // Each command wraps a synchronous method that only schedules background work, so the
        // command finishes before any request completes.
        WeightTwoRequestCommand = ReactiveCommand.Create(WeightTwoRequest);
        PlaceOneOTMLongRequestCommand = ReactiveCommand.Create(PlaceOneOTMLongRequest);
        PlaceManyOTMLongRequestCommand = ReactiveCommand.Create(PlaceManyOTMLongRequest);
        CancelAllActiveOrdersCommand = ReactiveCommand.Create(CancelAllActiveOrders);
        BurstTimesTwo1Command = ReactiveCommand.Create(BurstTimesTwoAccount1);
        BurstTimesTwo2Command = ReactiveCommand.Create(BurstTimesTwoAccount2);
        BurstFundingHistoryCommand = ReactiveCommand.Create(BurstFundingHistory);
        #endregion
    }

    #region Commands
        public System.Windows.Input.ICommand WeightTwoRequestCommand { get; }
        public System.Windows.Input.ICommand PlaceOneOTMLongRequestCommand { get; }
        public System.Windows.Input.ICommand PlaceManyOTMLongRequestCommand { get; }
        public System.Windows.Input.ICommand CancelAllActiveOrdersCommand { get; }

        public System.Windows.Input.ICommand BurstTimesTwo1Command { get; }

        public System.Windows.Input.ICommand BurstTimesTwo2Command { get; }

        public System.Windows.Input.ICommand BurstFundingHistoryCommand { get; }
    #endregion

    #region Private Methods

    private void WeightTwoRequest()
    {
        var task = Task.Run(async () =>
        {
            try
            {
                switch (SelectedBinanceMode)
                {
                    case 0:
                        await _binanceMarketDataProvider.GetAllUSDTSymbolPriceTickers();
                        break;
                    case 1:
                        await _binanceMarketDataProvider.GetAllCoinMarginedSymbolPriceTickers();
                        break;
                    case 2:
                        await _binanceMarketDataProvider.GetAllSpotSymbolPriceTickers();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Logging has its own try, so a failing logger cannot raise an exception out of
                // the background task.
                try
                {
                    await GlobalServices.Logger.Error(ex, "WeightTwoRequest");
                }
                catch (Exception ex2)
                {
                    // ignored
                }
            }
        });
    }

    private void PlaceOneOTMLongRequest()
    {
        var task = Task.Run(async () =>
        {
            try
            {
                switch (SelectedBinanceMode)
                {
                    case 0:
                        // Each mode uses its own symbol string: USDT perpetual, coin-margined
                        // perpetual, or the plain spot pair.
                        await _functionalTester.OpenOutTheMoneyLong("BTCUSDT-Perp(USDT)");
                        break;
                    case 1:
                        await _functionalTester.OpenOutTheMoneyLong("BTCUSD-Perp(BTC)");
                        break;
                    case 2:
                        await _functionalTester.OpenOutTheMoneyLong("BTCUSDT");
                        break;
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await GlobalServices.Logger.Error(ex, "PlaceOneOTMLongRequest");
                }
                catch (Exception ex2)
                {
                    // ignored
                }
            }
        });
    }

    private void PlaceManyOTMLongRequest()
    {
        var task = Task.Run(async () =>
        {
            try
            {
                var placeOrderTasks = new List<Task>(NumberOfOrderPlacementCalls);
                
                // Every order is started before anything is awaited, so all of them are in flight
                // together; for example, the default of 8 sends eight placements at once.
                for (var i = 0; i < NumberOfOrderPlacementCalls; i++)
                {
                    switch (SelectedBinanceMode)
                    {
                        case 0:
                            placeOrderTasks.Add(_functionalTester.OpenOutTheMoneyLong("BTCUSDT-Perp(USDT)"));
                            break;
                        case 1:
                            placeOrderTasks.Add(_functionalTester.OpenOutTheMoneyLong("BTCUSD-Perp(BTC)"));
                            break;
                        case 2:
                            placeOrderTasks.Add(_functionalTester.OpenOutTheMoneyLong("BTCUSDT"));
                            break;
                    }
                }

                // Any exception raised while awaiting the batch goes to the catch below and is
                // logged once for the whole burst, not once per order.
                await Task.WhenAll(placeOrderTasks).WithAggregatedExceptions();
            }
            catch (Exception ex)
            {
                try
                {
                    await GlobalServices.Logger.Error(ex, "PlaceManyOTMLongRequest");
                }
                catch (Exception ex2)
                {
                    // ignored
                }
            }

            return;
        });
    }

    private void CancelAllActiveOrders()
    {
        var task = Task.Run(async () =>
        {
            try
            {
                // Both the exchange, which gives the orders and the key, and the funnel, which
                // sends the cancels, are needed, so a missing one ends the method quietly.
                if (_swExchange is null || _swFunnel is null)
                {
                    return;
                }

                var cancelOrders = new List<SWCancelOrder>();
                // Only orders with IsActive set are selected; the query runs when the foreach
                // below enumerates it.
                var orders = _swExchange.GetOrders().Where(x => x.IsActive);
                foreach (var order in orders)
                {
                    // Every cancel carries the first account's key UniqueId, so only orders read
                    // from that account are addressed here.
                    var cancelOrder = new SWCancelOrder()
                    {
                        ApiKeyUniqueId = _swExchange.SWExchangeInfo.KeyDTO.UniqueId,
                        OrderId = order.Id
                    };
                    
                    // Each request is tagged with its creation source before it goes into the
                    // batch.
                    cancelOrder.AddOrderCreationSource(OrderCreationSource.CylabexDesktop);
                    
                    cancelOrders.Add(cancelOrder);
                }

                // All cancels go in one call, even when no orders are active and the list is
                // empty.
                await _swFunnel.CancelOrders(cancelOrders);
            }
            catch (Exception ex)
            {
                try
                {
                    await GlobalServices.Logger.Error(ex, "CancelAllActiveOrders");
                }
                catch (Exception ex2)
                {
                    // ignored
                }
            }
        });
    }

    private void BurstTimesTwoAccount1()
    {
        var task = Task.Run(async () =>
        {
            try
            {
                if(_swExchange is null)
                {
                    return;
                }

                // The log names the first account, but the burst below goes through
                // _binanceMarketDataProvider, not through a provider taken from _swExchange.
                await GlobalServices.Logger.Info($"Batch testing on account name {_swExchange.SWExchangeInfo.KeyDTO.AccountName}");
                
                var tasks = new List<Task>();
                // With the default of 50, fifty ticker calls for the selected mode are started
                // before the single await.
                for (int i = 0; i < NumberOfPublicCalls; i++)
                {
                    switch (SelectedBinanceMode)
                    {
                        case 0:
                            tasks.Add(_binanceMarketDataProvider.GetAllUSDTSymbolPriceTickers());
                            break;
                        case 1:
                            tasks.Add(_binanceMarketDataProvider.GetAllCoinMarginedSymbolPriceTickers());
                            break;
                        case 2:
                            tasks.Add(_binanceMarketDataProvider.GetAllSpotSymbolPriceTickers());
                            break;
                    }
                }

                await Task.WhenAll(tasks).WithAggregatedExceptions();
            }
            catch (Exception ex)
            {
                try
                {
                    await GlobalServices.Logger.Error(ex, "BurstTimesTwoAccount1");
                }
                catch (Exception ex2)
                {
                    // ignored
                }
            }
        });
    }

    private void BurstTimesTwoAccount2()
    {
        var task = Task.Run(async () =>
        {
            try
            {
                if (_swExchangeAccount2 is null) return;

                // When the second account's provider is not a Binance provider, the method returns
                // without logging anything.
                if (_swExchangeAccount2.PrivateExchange.MarketDataProviderBase is not BinanceMarketDataProvider
                    mdpAccount2)
                {
                    return;
                }

                await GlobalServices.Logger.Info(
                    $"Batch testing on account name {_swExchangeAccount2.SWExchangeInfo.KeyDTO.AccountName}");

                var tasks = new List<Task>();
                
                // The same burst as the first account's, but sent through the second account's
                // provider, so the two accounts' limits can be compared.
                for (var i = 0; i < NumberOfPublicCalls; i++)
                {
                    switch (SelectedBinanceMode)
                    {
                        case 0:
                            tasks.Add(mdpAccount2.GetAllUSDTSymbolPriceTickers());
                            break;
                        case 1:
                            tasks.Add(mdpAccount2.GetAllCoinMarginedSymbolPriceTickers());
                            break;
                        case 2:
                            tasks.Add(mdpAccount2.GetAllSpotSymbolPriceTickers());
                            break;
                    }
                }

                await Task.WhenAll(tasks).WithAggregatedExceptions();
            }
            catch (Exception ex)
            {
                try
                {
                    await GlobalServices.Logger.Error(ex, "BurstTimesTwoAccount2");
                }
                catch (Exception ex2)
                {
                    // ignored
                }
            }
        });
    }

    private void BurstFundingHistory()
    {
        var task = Task.Run(async () =>
        {
            try
            {
                // The same ticker is used for every call, and SelectedBinanceMode is ignored here;
                // this burst always uses the USDT funding-history endpoint.
                const string ticker = "BTCUSDT-Perp";

                // The window is computed once, so every call in the burst asks for the same range:
                // from three calendar months before now, in UTC, up to now.
                var toDate = DateTime.UtcNow;
                var fromDate = toDate.AddMonths(-3);
                
                var tasks = new List<Task>();
                for (var i = 0; i < NumberOfPublicCalls; i++)
                {
                    // With the default of 50, fifty identical funding-history requests are started
                    // at once.
                    tasks.Add(_binanceMarketDataProvider.GetUSDTFundingRateHistory(ticker, fromDate, toDate));
                    
                }

                await Task.WhenAll(tasks).WithAggregatedExceptions();
            }
            catch (Exception ex)
            {
                try
                {
                    await GlobalServices.Logger.Error(ex, "BurstFundingHistory");
                }
                catch (Exception ex2)
                {
                    // ignored
                }
            }

            return;
        });
    }
    #endregion
}
