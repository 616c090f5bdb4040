/*
 * Drives UPbit public and private endpoints from UI commands: single and burst ticker reads,
 * bursts of market, trade and account requests, a paced flood of ticker requests, out-of-the-money
 * long orders and a bulk cancel of active orders. Each command runs a private method that
 * schedules a fire-and-forget Task.Run. That method starts its requests without awaiting them one
 * at a time, then awaits them together with Task.WhenAll. Counts and the pacing rate come from
 * observable properties read when the background work runs. Failures are logged under the method
 * name, and a failing logger is swallowed.
 */
using MITEVEX.Core.ViewModels.ViewModels;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using CommunityToolkit.Mvvm.ComponentModel;

using MITEVEX.Core.Utilities;

using MITEVEX.Engine.Exchanges;

using MITEVEX.Models.EngineModels;

using ReactiveUI;

using MITEVEX.Utilities;

namespace BriveZa.DevTools.ViewModels.RateLimitExercisers
{
    using MITEVEX.Engine.Exchanges.UPbit;
    using ReactiveUI = global::ReactiveUI;

    public partial class UPbitRateLimitExerciserViewModel : ViewModelBase
    {
        private readonly UPbitMarketDataProvider _upbitMarketDataProvider;
        private readonly SWExchangeBase _swExchange;
        private readonly SWFunnel _swFunnel;
        private readonly UPbitFunctionalTester _functionalTester;

        /// <summary>
        /// This count sets the size of the market, trade and account bursts as well as the ticker
        /// burst.
        /// </summary>
        [ObservableProperty]
        private int _numberOfPublicCalls = 50;

        /// <summary>
        /// Used only by TryGetBanned, where it sets both the request count per 10-second batch and
        /// the delay between requests.
        /// </summary>
        [ObservableProperty]
        private int _requestsPerSec = 200;

        [ObservableProperty]
        private int _numberOfOrderPlacementCalls = 8;

        #region Commands

        public ICommand OneGetTickersCommand { get; }

        public ICommand BurstGetTickersCommand { get; }

        public ICommand TryGetBannedCommand { get; }

        public ICommand PlaceOneOTMLongRequestCommand { get; }

        public ICommand PlaceManyOTMLongRequestCommand { get; }

        public ICommand CancelAllActiveOrdersCommand { get; }

        public ICommand BurstGetMarketsCommand { get; }

        public ICommand BurstGetTradesCommand { get; }

        public ICommand BurstGetAccountsCommand { get; }

        #endregion


        public UPbitRateLimitExerciserViewModel(SWExchangeBase swExchange,
            SWFunnel swFunnel,
            UPbitFunctionalTester functionalTester,
            UPbitMarketDataProvider marketDataProvider)
        {
            _upbitMarketDataProvider = marketDataProvider;
            _swExchange = swExchange;
            _swFunnel = swFunnel;
            _functionalTester = functionalTester;

            // Each wrapped method only schedules work and returns, so the command completes at
            // once and can be triggered again while earlier requests are still running.
            OneGetTickersCommand = ReactiveCommand.Create(OneGetTickers);
            BurstGetTickersCommand = ReactiveCommand.Create(BurstGetTickers);
            BurstGetMarketsCommand = ReactiveCommand.Create(BurstGetMarkets);
            BurstGetTradesCommand = ReactiveCommand.Create(BurstGetTrades);
            BurstGetAccountsCommand = ReactiveCommand.Create(BurstGetAccounts);

            PlaceOneOTMLongRequestCommand = ReactiveCommand.Create(PlaceOneOTMLongRequest);
            PlaceManyOTMLongRequestCommand = ReactiveCommand.Create(PlaceManyOTMLongRequest);
            CancelAllActiveOrdersCommand = ReactiveCommand.Create(CancelAllActiveOrders);
            TryGetBannedCommand = ReactiveCommand.Create(TryGetBanned);
        }

        private void OneGetTickers()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await _upbitMarketDataProvider.GetTickers();
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, nameof(OneGetTickers));
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        private void BurstGetTickers()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // A negative NumberOfPublicCalls makes the List capacity throw, and the error
                    // is logged; zero awaits an empty set and ends immediately.
                    var tasks = new List<Task>(NumberOfPublicCalls);
                    for (int i = 0; i < NumberOfPublicCalls; i++)
                    {
                        tasks.Add(_upbitMarketDataProvider.GetTickers());
                    }
                    await Task.WhenAll(tasks).WithAggregatedExceptions();
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, nameof(BurstGetTickers));
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        private void BurstGetMarkets()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // This list has no capacity argument, so a negative NumberOfPublicCalls skips
                    // the loop instead of throwing.
                    var tasks = new List<Task>();
                    for (int i = 0; i < NumberOfPublicCalls; i++)
                    {
                        tasks.Add(_upbitMarketDataProvider.GetMarkets());
                    }
                    await Task.WhenAll(tasks).WithAggregatedExceptions();
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, nameof(BurstGetMarkets));
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        private void BurstGetTrades()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var tasks = new List<Task>();
                    for (int i = 0; i < NumberOfPublicCalls; i++)
                    {
                        // Every call uses the same market code, so the burst repeats one identical
                        // request.
                        tasks.Add(_upbitMarketDataProvider.GetTrades("BTC-SOL"));
                    }
                    await Task.WhenAll(tasks).WithAggregatedExceptions();
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, nameof(BurstGetTrades));
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        private void BurstGetAccounts()
        {
            // The type check runs on the calling thread before any task starts; without a
            // UPbitPrivateExchange, the command does nothing and logs nothing.
            if (_swExchange?.PrivateExchange is not UPbitPrivateExchange upbitPrivateExchange) return;

            _ = Task.Run(async () =>
            {
                try
                {
                    var tasks = new List<Task>();
                    // The size comes from NumberOfPublicCalls, so the account burst is the same
                    // size as the public bursts.
                    for (int i = 0; i < NumberOfPublicCalls; i++)
                    {
                        tasks.Add(upbitPrivateExchange.GetAccounts());
                    }
                    await Task.WhenAll(tasks).WithAggregatedExceptions();
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, nameof(BurstGetAccounts));
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        private void TryGetBanned()
        {
            // Starts five independent pacing loops in parallel. Each loop makes RequestsPerSec ×
            // 10 ticker calls, so the default of 200 gives 2,000 calls per loop and 10,000 in
            // total, a nominal 1,000 per second while the loops overlap.
            for (int j = 0; j < 5; j++)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        int batchSeconds = 10;
                        // numTasks is fixed when the loop starts, but RequestsPerSec is re-read
                        // for every delay, so editing it mid-run changes the pacing but not the
                        // count.
                        int numTasks = RequestsPerSec * batchSeconds;
                        var tasks = new List<Task>();
                        for (int i = 0; i < numTasks; i++)
                        {
                            // Fire the task without awaiting it
                            tasks.Add(_upbitMarketDataProvider.GetTickers());
                            // The division is integer: a rate of 200 gives a 5 ms gap, so 2,000
                            // calls take about 10 s. Any rate above 1,000 rounds to 0 ms and
                            // removes the pacing. The <= 0 guard avoids dividing by zero if the
                            // property is set to zero or below while a loop is running.
                            await Task.Delay(RequestsPerSec <= 0 ? 0 : (1000 / RequestsPerSec));
                        }

                        // The loop waits only for the gaps between calls, not for their responses,
                        // so calls overlap; WhenAll then waits for all of them to finish.
                        await Task.WhenAll(tasks).WithAggregatedExceptions();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            await GlobalServices.Logger.Error(ex, nameof(TryGetBanned));
                        }
                        catch (Exception)
                        {
                        }
                    }
                });
            }
        }

        private void PlaceOneOTMLongRequest()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // Places a single OpenOutTheMoneyLong on BTCKRW and awaits it, so any failure
                    // reaches the log.
                    await _functionalTester.OpenOutTheMoneyLong("BTCKRW");
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, nameof(PlaceOneOTMLongRequest));
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        private void PlaceManyOTMLongRequest()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // Starts NumberOfOrderPlacementCalls (default 8) concurrent placements on the
                    // same instrument; a negative count throws from the List constructor and is
                    // logged.
                    var tasks = new List<Task>(NumberOfOrderPlacementCalls);
                    for (int i = 0; i < NumberOfOrderPlacementCalls; i++)
                    {
                        tasks.Add(_functionalTester.OpenOutTheMoneyLong("BTCKRW"));
                    }
                    await Task.WhenAll(tasks).WithAggregatedExceptions();
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, nameof(PlaceManyOTMLongRequest));
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        private void CancelAllActiveOrders()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // If the exchange or the funnel is missing, the task ends silently with no log
                    // entry.
                    if (_swExchange is null || _swFunnel is null) return;

                    var cancels = new List<SWCancelOrder>();
                    // Each active order becomes one SWCancelOrder with the exchange key's UniqueId
                    // and the order Id, marked OrderCreationSource.User. The whole list, empty or
                    // not, goes to a single CancelOrders call.
                    foreach (var order in _swExchange.GetOrders().Where(x => x.IsActive))
                    {
                        var cancel = new SWCancelOrder
                        {
                            ApiKeyUniqueId = _swExchange.SWExchangeInfo.KeyDTO.UniqueId,
                            OrderId = order.Id
                        };
                        cancel.AddOrderCreationSource(MITEVEX.WebService.Models.OrderCreationSource.User);
                        cancels.Add(cancel);
                    }

                    await _swFunnel.CancelOrders(cancels);
                }
                catch (Exception ex)
                {
                    try
                    {
                        await GlobalServices.Logger.Error(ex, nameof(CancelAllActiveOrders));
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }
    }
}
