/*
 * Fires Bitget REST requests on demand, once or in concurrent bursts, to exercise the exchange's
 * rate limits from a developer tool. Each command resolves a delegate for the endpoint index
 * picked in the view. Private calls go through the exchange's BitgetPrivateExchange, and public
 * calls go through the BitgetMarketDataProvider of a Bob fetched from SubWay. The delegate then
 * runs on the thread pool. Errors from resolving or calling are logged and swallowed, and a
 * failing logger is ignored too.
 */
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.Bitget;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using MITEVEX.Utilities;

namespace BriveZa.DevTools.ViewModels.RateLimitExercisers;

public partial class BitGetRateLimitExerciserViewModel : ViewModelBase
{
    private readonly SubWay _subway;
    private readonly SWExchangeBase _swExchange;

    /// <summary>
    /// Default burst size. It is read on each loop iteration inside the background task, and zero
    /// or a negative value starts no calls.
    /// </summary>
    [ObservableProperty] private int _numberOfPublicCalls = 50;
    [ObservableProperty] private int _numberOfPrivateCalls = 50;
    /// <summary>
    /// Index into PublicEndpoints. Any value other than 0 or 1 makes GetPublicMethod throw, and the
    /// command only logs the error.
    /// </summary>
    [ObservableProperty] private int _selectedPublicEndpoint;
    /// <summary>
    /// Index into PrivateEndpoints. Only 0 to 3 map to a method, and other values end in a logged
    /// exception.
    /// </summary>
    [ObservableProperty] private int _selectedPrivateEndpoint;

    public BitGetRateLimitExerciserViewModel(SWExchangeBase swExchange, SubWay subway)
    {
        _swExchange = swExchange;
        _subway = subway;

        // The commands wrap async void methods, so each command finishes when its method first
        // yields, not when the requests complete.
        OnePrivateDataRequestCommand = ReactiveCommand.Create(OnePrivateDataRequest);
        BurstPrivateDataRequestCommand = ReactiveCommand.Create(BurstPrivateDataRequest);
        OnePublicDataRequestCommand = ReactiveCommand.Create(OnePublicDataRequest);
        BurstPublicDataRequestCommand = ReactiveCommand.Create(BurstPublicDataRequest);

        // Only labels the choices. Their order must match the switch in GetPublicMethod: index 0
        // calls GetSpotTicker, index 1 calls GetSpotLatestTrade.
        PublicEndpoints =
        [
            "/api/v2/spot/market/tickers",
            "/api/v2/spot/market/fills"
        ];

        // Order must match GetPrivateMethod. For example, selecting index 2 (subaccount-assets)
        // calls GetSpotSubBalances.
        PrivateEndpoints =
        [
            "/api/v2/mix/account/accounts",
            "/api/v2/spot/account/assets",
            "/api/v2/spot/account/subaccount-assets",
            "/api/v2/spot/trade/unfilled-orders"
        ];
    }

    /// <summary>
    /// Being async void, any exception that escaped here would surface on the synchronization
    /// context rather than to a caller, hence the outer catch.
    /// </summary>
    private async void OnePrivateDataRequest()
    {
        try
        {
            var func = await GetPrivateMethod();

            // The discarded Task.Run keeps the request off the calling thread. Its failures never
            // reach the outer catch, so the inner catch logs them.
            _ = Task.Run(async () =>
            {
                try
                {
                    await func();
                }
                catch (Exception e)
                {
                    try
                    {
                        GlobalServices.Logger.Error(e, nameof(OnePrivateDataRequest));
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
            });
        }
        catch (Exception e)
        {
            try
            {
                await GlobalServices.Logger.Error(e, nameof(OnePrivateDataRequest));
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }

    private async void BurstPrivateDataRequest()
    {
        try
        {
            var func = await GetPrivateMethod();

            _ = Task.Run(async () =>
            {
                try
                {
                    // Every call is started before any is awaited, so with the default 50, all 50
                    // tasks exist before the first result is awaited.
                    var tasks = new List<Task>();
                    for (var i = 0; i < NumberOfPrivateCalls; i++)
                    {
                        tasks.Add(func());
                    }

                    await Task.WhenAll(tasks).WithAggregatedExceptions();
                }
                catch (Exception e)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(e, nameof(BurstPrivateDataRequest));
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
            });
        }
        catch (Exception e)
        {
            try
            {
                await GlobalServices.Logger.Error(e, nameof(BurstPrivateDataRequest));
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }

    private async void OnePublicDataRequest()
    {
        try
        {
            var func = await GetPublicMethod();

            _ = Task.Run(async () =>
            {
                try
                {
                    // Every public request uses the fixed BTCUSDT symbol.
                    await func("BTCUSDT");
                }
                catch (Exception e)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(e, nameof(OnePublicDataRequest));
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
            });
        }
        catch (Exception e)
        {
            try
            {
                await GlobalServices.Logger.Error(e, nameof(OnePublicDataRequest));
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }

    private async void BurstPublicDataRequest()
    {
        try
        {
            // Resolution happens before Task.Run, so a bad endpoint index is logged by the outer
            // catch and no calls are made.
            var func = await GetPublicMethod();

            _ = Task.Run(async () =>
            {
                try
                {
                    var tasks = new List<Task>();
                    for (var i = 0; i < NumberOfPublicCalls; i++)
                    {
                        tasks.Add(func("BTCUSDT"));
                    }

                    await Task.WhenAll(tasks).WithAggregatedExceptions();
                }
                catch (Exception e)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(e, nameof(BurstPublicDataRequest));
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
            });
        }
        catch (Exception e)
        {
            try
            {
                await GlobalServices.Logger.Error(e, nameof(BurstPublicDataRequest));
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }

    private async Task<Func<Task>> GetPrivateMethod()
    {
        try
        {
            // The type pattern also fails on null, so a missing private exchange gives the same
            // exception.
            if (_swExchange.PrivateExchange is not BitgetPrivateExchange exchange)
                throw new Exception("could not find BitGetPrivateExchange");

            // Returns lambdas rather than results, so each invocation of the delegate issues a
            // fresh request against the captured exchange.
            return SelectedPrivateEndpoint switch
            {
                0 => () => exchange.GetUSDTFuturesBalances(),
                1 => () => exchange.GetSpotBalances(),
                2 => () => exchange.GetSpotSubBalances(),
                3 => () => exchange.GetSpotOrders(),
                _ => throw new Exception("could not retrieve private method using this endpoint")
            };
        }
        catch (Exception e)
        {
            throw;
        }
    }

    private async Task<Func<string, Task>> GetPublicMethod()
    {
        try
        {
            // Looks up the Bob using the private exchange's site, so public requests target the
            // same site as the private ones.
            var bob = await _subway.GetBob(ExchangeName.Bitget, _swExchange.PrivateExchange.ExchangeSite);

            if (bob is not BitgetBob bitgetBob || bitgetBob.MarketDataProvider is not BitgetMarketDataProvider exchange)
                throw new Exception("could not find BitgetMarketDataProvider");

            // Method groups convert to Func<string, Task>, and the caller supplies the symbol.
            return SelectedPublicEndpoint switch
            {
                0 => exchange.GetSpotTicker,
                1 => exchange.GetSpotLatestTrade,
                _ => throw new Exception("could not retrieve public method using this endpoint")
            };
        }
        catch (Exception e)
        {
            throw;
        }
    }

    /// <summary>
    /// Bound by the view for display; selection is carried only by the index properties.
    /// </summary>
    public List<string> PublicEndpoints { get; private set; }
    public List<string> PrivateEndpoints { get; private set; }

    public ICommand OnePrivateDataRequestCommand { get; }
    public ICommand BurstPrivateDataRequestCommand { get; }
    public ICommand OnePublicDataRequestCommand { get; }
    public ICommand BurstPublicDataRequestCommand { get; }
}
