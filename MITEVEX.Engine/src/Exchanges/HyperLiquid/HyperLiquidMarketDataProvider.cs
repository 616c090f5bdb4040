/*
 * Supplies HyperLiquid public market data: it loads perp and spot instrument metadata through
 * POSTs to /info, keeps symbol-to-asset-ID maps, mark prices and margin tables, and fans websocket
 * messages out to per-coin callback sets. Init has to run first. It prepares the requestor, arms a
 * one-shot timer, fetches the dex list before the socket is built (the socket receives Dexes),
 * connects, and then does the first full symbol load. Each timer tick rearms itself for 60 seconds
 * and refreshes every dex only once five minutes have passed. Symbols of the form "dex:coin" are
 * routed to their dex through a "dex" request parameter.
 */
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.HyperLiquid;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;

namespace MITEVEX.Engine.Exchanges.HyperLiquid
{
    public class HyperLiquidMarketDataProvider : MarketDataProviderBase
    {
        /// <summary>
        /// Built in Init only after the dex list is loaded, so it stays null until then; Dispose
        /// checks for that.
        /// </summary>
        private HyperLiquidMarketDataWebSocket _hyperLiquidMarketDataSocket;
        /// <summary>
        /// One-shot timer with no period. Each tick rearms it in its finally block, so a slow
        /// refresh delays the next tick and ticks do not overlap.
        /// </summary>
        private Timer _publicDataUpdateTimer;
        /// <summary>
        /// Starts at MinValue, so the first comparison against the five-minute interval always
        /// chooses a full refresh. UpdateExchangeSymbols stamps it only when a full refresh
        /// completes without throwing.
        /// </summary>
        private DateTime _lastAllDexesInstrumentRefreshSWUTC = DateTime.MinValue;
        private static readonly TimeSpan AllDexesInstrumentRefreshInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Keyed by exchange coin name. Each value is a set of callbacks, and the handler notifies
        /// a ToList snapshot of that set.
        /// </summary>
        private SWConcDictionary<string, ConcurrentHashSet<Func<List<HyperLiquidTrade>, Task>>>
            _tradeSubscribers =
                new SWConcDictionary<string, ConcurrentHashSet<Func<List<HyperLiquidTrade>, Task>>>();

        private SWConcDictionary<string, ConcurrentHashSet<Func<HyperLiquidOrderbookMessage, Task>>>
            _orderBookSubscribers =
                new SWConcDictionary<string, ConcurrentHashSet<Func<HyperLiquidOrderbookMessage, Task>>>();

        /// <summary>
        /// Same shape as the full-book map, but these callbacks only receive l2Book messages at the
        /// significant-figure setting chosen in SocketMessageHandler.
        /// </summary>
        private SWConcDictionary<string, ConcurrentHashSet<Func<HyperLiquidOrderbookMessage, Task>>>
            _minOrderbookSubscribers =
                new SWConcDictionary<string, ConcurrentHashSet<Func<HyperLiquidOrderbookMessage, Task>>>();

        private SWConcDictionary<string, ConcurrentHashSet<Func<HyperLiquidAssetContextMessage, Task>>>
            _assetContextSubscribers =
                new SWConcDictionary<string, ConcurrentHashSet<Func<HyperLiquidAssetContextMessage, Task>>>();

        private SWConcDictionary<string, ConcurrentHashSet<Func<HyperLiquidBBO, Task>>> _bboSubscribers =
            new SWConcDictionary<string, ConcurrentHashSet<Func<HyperLiquidBBO, Task>>>();

        /// <summary>
        /// Keyed by a subscription object. The handler looks entries up with a new instance holding
        /// only interval and symbol, so matches depend on that type's Equals and GetHashCode.
        /// </summary>
        private SWConcDictionary<ExchangeCandleSubscription, ConcurrentHashSet<Func<HyperliquidCandleData, Task>>>
            _candleSubscribers =
                new SWConcDictionary<ExchangeCandleSubscription, ConcurrentHashSet<Func<HyperliquidCandleData, Task>>
                >();

        /// <summary>
        /// Latest trade per coin, taken from the first trade of each incoming trades message. It is
        /// handed to SubscribeToMarketDataTopic for trade subscriptions.
        /// </summary>
        private SWConcDictionary<string, HyperLiquidTrade> _trades = new SWConcDictionary<string, HyperLiquidTrade>();
        /// <summary>
        /// Normalized "BASE/QUOTE" name to spot asset ID, which is 10_000 plus the universe index;
        /// for example, universe index 5 gives 10005.
        /// </summary>
        private Dictionary<string, int> _spotCoinToAsset = new Dictionary<string, int>();
        /// <summary>
        /// Perp name to its position in its dex's universe list. The counter restarts at 0 for
        /// every dex fetched, and later writes overwrite earlier ones.
        /// </summary>
        private Dictionary<string, int> _perpCoinToAsset = new Dictionary<string, int>();

        /// <summary>
        /// Replaced with a new dictionary on every GetAllMidPrices call, never updated in place.
        /// </summary>
        public Dictionary<string, decimal?> LastMidsFetched = new Dictionary<string, decimal?>();

        public HyperLiquidSpotInstrumentResponse SpotInstruments { get; set; } = new HyperLiquidSpotInstrumentResponse();

        public SWConcDictionary<string, HyperLiquidPerpUniverse> PerpInstruments { get; set; } =
            new SWConcDictionary<string, HyperLiquidPerpUniverse>();

        public SWConcDictionary<int, MarginTableDetails> MarginTables { get; set; } =
            new SWConcDictionary<int, MarginTableDetails>();

        /// <summary>
        /// Holds only names whose IsDelisted is true. This class adds to it but never removes from
        /// it.
        /// </summary>
        public ConcurrentHashSet<string> PerpInstrumentsThatAreNotTradeable { get; set; } = new ConcurrentHashSet<string>();

        /// <summary>
        /// SPOT: this maps FROM our normalized symbol form, to theirs. E.g. "FUN/USDC" -> "@109". This is in other words a TO mapping
        /// </summary>
        public SWConcDictionary<string, string> SpotTokensToUniverseMapping { get; set; } =
            new SWConcDictionary<string, string>();

        /// <summary>
        /// SPOT: this maps FROM the exchange symbol form, to our normalized one. E.g. "@109" -> "FUN/USDC". This is in other words a FROM mapping
        /// </summary>
        public SWConcDictionary<string, string> SpotUniverseToTokenMapping { get; set; } =
            new SWConcDictionary<string, string>();

        /// <summary>
        /// Mark price per coin from the assetCtxs part of the meta responses. Spot entries are
        /// keyed by the context's Coin, perp entries by the universe name at the same position.
        /// </summary>
        public SWConcDictionary<string, decimal> CoinToPriceMappingForStepSize { get; set; } =
            new SWConcDictionary<string, decimal>();

        /// <summary>
        /// Names of dexes that are still refreshed when a tick does not refresh every dex. This
        /// class only reads it.
        /// </summary>
        public ConcurrentHashSet<string> DexesInUse { get; } = new ConcurrentHashSet<string>();

        public HyperLiquidMarketDataProvider(
            IEngineHttpRequestorBase requestor,
            IEngineExchangeServicePackage exchangeServicePackage,
            IEngineSubWay subWay,
            ISWFunnel sWFunnel) : base(requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        public override async Task Init()
        {
            // The requestor must be ready before any query below, because every REST helper goes
            // through it.
            await Requestor.Init();
            _publicDataUpdateTimer = new Timer(_publicDataUpdateTimer_Tick);
            // First tick fires after 120 seconds. Timeout.Infinite as the period makes it fire
            // once; the tick rearms it.
            _publicDataUpdateTimer.Change(120_000, Timeout.Infinite);

            // Has to finish before the socket is created and before symbols load, because both the
            // socket and GetPerpsSymbols use Dexes.
            await PopulateDexes();

            _hyperLiquidMarketDataSocket = new HyperLiquidMarketDataWebSocket(
                Requestor.Key,
                Logger,
                "HyperLiquid Public BosSocket",
                "HyperLiquid Public BosSocket",
                this.SocketMessageHandler,
                _exchangeServicePackage,
                _sWFunnel,
                this.Dexes
                );

            await SetupSockets();

            // Defaults mean events are raised and every dex is loaded, which also stamps the
            // full-refresh time.
            await UpdateExchangeSymbols();

            // The stability handler is attached only after connecting; Dispose detaches it.
            _hyperLiquidMarketDataSocket.BosSocketStabilityReport += OnBosSocketStabilityReport;
        }

        /// <summary>
        /// async void timer callback, so every exception must be caught here or it would escape the
        /// timer thread.
        /// </summary>
        private async void _publicDataUpdateTimer_Tick(object? state)
        {
            try
            {
                // When offline, the early return still runs the finally, so another attempt
                // happens 60 seconds later.
                if (!_exchangeServicePackage.OnlineMonitor.OnlineAtLastCheck)
                {
                    return;
                }

                // Example: four minutes after the last full refresh this is false, and only the
                // default dex and DexesInUse entries are refetched; at five minutes or more it is
                // true.
                bool refreshAllDexes =
                    SWDateTime.UTCNow - _lastAllDexesInstrumentRefreshSWUTC >= AllDexesInstrumentRefreshInterval;
                await this.UpdateExchangeSymbols(true, refreshAllDexes);
            }
            catch (System.Exception e)
            {
                try
                {
                    await Logger.LogErrorMessageOnce(e.ToString(), nameof(_publicDataUpdateTimer_Tick));
                }
                catch (Exception ex)
                {
                    // Don't log - connection might well be broken
                }
            }
            finally
            {
                // Rearms for 60 seconds whether the refresh succeeded, failed or was skipped. The
                // null check covers Dispose having cleared the field.
                _publicDataUpdateTimer?.Change(60_000, Timeout.Infinite);
            }
        }

        public List<HyperliquidDex> Dexes { get; set; }

        private async Task PopulateDexes()
        {
            QueryParameters queryParameters = new QueryParameters();
            queryParameters.EndPoint = "/info";
            queryParameters.Method = MITEVEX.Models.EngineModels.HttpMethod.Post;
            // Asks for the perp dex list; every request in this class uses the shared rate-limit
            // topic, this one at weight 20.
            queryParameters.Parameters.Add("type", "perpDexs");
            queryParameters.RateLimitTopicsAndWeight.Add(new RateLimitTopicAndWeight()
            {
                Shared = true,
                Topic = Requestor.SyncContext.SharedRateLimitTopic,
                Weight = 20
            });
            QueryResponseBase<List<HyperliquidDex>> res =
                await Requestor.Query<List<HyperliquidDex>>(queryParameters);

            // Index is set from list position so each dex keeps its position in the response. Null
            // entries are kept in the list, only skipped here.
            for (int i = 0; i < res.Result.Count; i++)
            {
                HyperliquidDex x = res.Result[i];
                if (x == null)
                {
                    // "Index 0 in hyperLiquid entire dex json is always null. This is to keep support 
                    // all the indices of dex all order id's and other refs can work with index.";
                    continue;
                }
                x.Index = i;
            }

            // The sandbox site keeps only the first ten entries, null slot included; other sites
            // keep the whole list.
            if (Requestor.Key.Site == ExchangeSite.HyperLiquidSandBox)
            {
                this.Dexes = res.Result.Take(10).ToList();
            }
            else
            {
                this.Dexes = res.Result;
            }
        }

        private async Task SetupSockets()
        {
            await _hyperLiquidMarketDataSocket.Init();
            await _hyperLiquidMarketDataSocket.Connect();
        }

        /// <summary>
        /// Dispatches by channel name. l2Book arrives already parsed in books, while every other
        /// channel deserializes the raw message text itself.
        /// </summary>
        private async Task SocketMessageHandler(
            string channel,
            string message,
            HyperLiquidSocketMessageWithData<HyperLiquidOrderbookMessage> books = null!
        )
        {
            switch (channel)
            {
                case "l2Book":
                    // Full-book subscribers receive every l2Book message for their coin, whatever
                    // its significant figures.
                    if (_orderBookSubscribers.TryGetValue(books.Data.Coin, out var orderBookSubscribers))
                    {
                        // ToList takes a snapshot, so callbacks added or removed during
                        // notification do not change the set being iterated.
                        await NotifyChanged(orderBookSubscribers.ToList(), books.Data);
                    }

                    // Min subscribers get a book only at one precision. BTC whose first price
                    // level is at or above 100,000 needs 6 significant figures; BTC below that,
                    // and every other coin, needs 5. Example: a BTC book topped at 104,250 passes
                    // only at 6, and an ETH book passes only at 5.
                    if (_minOrderbookSubscribers.TryGetValue(books.Data.Coin,
                            out var minOrderbookSubscribers))
                    {
                        // Separate out subs here as we don't want to cause mass changes during normal operating conditions.
                        // We are closely binding to min. price change here
                        if (books.Data.Coin == "BTC" &&
                            books.Data.Levels[0][0].Price >= 100_000m)
                        {
                            if (books.Data.SignificantFigures == 6)
                            {
                                await NotifyChanged(minOrderbookSubscribers.ToList(), books.Data);
                            }
                        }
                        else
                        {
                            if (books.Data.SignificantFigures == 5)
                            {
                                await NotifyChanged(minOrderbookSubscribers.ToList(), books.Data);
                            }
                        }
                    }

                    break;

                case "trades":
                    HyperLiquidSocketMessageWithDataList<HyperLiquidTrade> tradeList = SWSerializer.Deserialize<HyperLiquidSocketMessageWithDataList<HyperLiquidTrade>>(message);
                    // The first trade decides the coin key used for the cache and the subscriber
                    // lookup, and the whole list is passed on. An empty list notifies nobody.
                    var trade = tradeList.Data.FirstOrDefault();
                    if (trade != null)
                    {
                        _trades[trade.Coin] = trade;
                        if
                        (
                            _tradeSubscribers.TryGetValue(trade.Coin, out var tradeSubscribers)
                        )
                        {
                            await NotifyChanged(tradeSubscribers.ToList(), tradeList.Data);
                        }
                    }

                    break;

                case "activeAssetCtx":
                // Perp and spot contexts share one subscriber map keyed by the context's coin.
                case "activeSpotAssetCtx":
                    HyperLiquidSocketMessageWithData<HyperLiquidAssetContextMessage> assetContext =
                       SWSerializer.Deserialize<HyperLiquidSocketMessageWithData<HyperLiquidAssetContextMessage>>
                       (message);
                    if (_assetContextSubscribers.TryGetValue(assetContext.Data.Coin, out var assetSubscribers))
                    {
                        await NotifyChanged(assetSubscribers.ToList(), assetContext.Data);
                    }

                    break;

                case "bbo":
                    var bbo = SWSerializer.Deserialize<HyperLiquidSocketMessageWithData<HyperLiquidBBO>>(message);
                    if (_bboSubscribers.TryGetValue(bbo.Data.Coin, out var bboSubscribers))
                    {
                        await NotifyChanged(bboSubscribers.ToList(), bbo.Data);
                    }

                    break;

                case "candle":
                    HyperLiquidSocketMessageWithData<HyperliquidCandleData> candleData =
                        SWSerializer.Deserialize<HyperLiquidSocketMessageWithData<HyperliquidCandleData>>(message);

                    // The lookup key is rebuilt from the message's interval and symbol to match
                    // how candle subscriptions were stored.
                    ExchangeCandleSubscription candleSubscription = new ExchangeCandleSubscription()
                    {
                        ExchangeSpecificInterval = candleData.Data.Interval,
                        SymbolExchange = candleData.Data.Symbol
                    };

                    if (_candleSubscribers.TryGetValue(candleSubscription, out var candleSubscribers))
                    {
                        await NotifyChanged(candleSubscribers.ToList(), candleData.Data);
                    }

                    break;

                default:
                    // Unknown channels are logged through LogErrorMessageOnce rather than thrown,
                    // so the socket handler keeps running.
                    await Logger.LogErrorMessageOnce("unknown HyperLiquidChannel " + channel,
                        nameof(SocketMessageHandler));
                    break;
            }
        }

        public async Task UpdateExchangeSymbols(bool invoke = true, bool refreshAllDexes = true)
        {
            // The start time is captured before the fetches, so the next five-minute window is
            // measured from when this refresh began.
            DateTime startSWUTC = SWDateTime.UTCNow;
            // Perps and spot load in parallel. If either throws, the exception leaves this method,
            // so the timestamp and the update events below are skipped.
            await Task.WhenAll([GetPerpsSymbols(refreshAllDexes), GetSpotSymbols()]).WithAggregatedExceptions();
            if (refreshAllDexes)
            {
                _lastAllDexesInstrumentRefreshSWUTC = startSWUTC;
            }
            if (invoke)
            {
                // Raised only after both instrument sets have been replaced.
                InvokeExchangeInstrumentsUpdated();
                InvokeExchangeCurrenciesUpdated();
            }
        }

        private async Task GetSpotSymbols()
        {
            // The response is a two-element array: element 0 is the spot metadata and element 1 is
            // the per-pair asset contexts.
            QueryResponseBase<List<JsonElement>> spotMetaAndAssetCtxs = await GetSpotMetaAndAssetContexts();

            HyperLiquidSpotInstrumentResponse instruments = SWSerializer.Deserialize<HyperLiquidSpotInstrumentResponse>(spotMetaAndAssetCtxs.Result[0].GetRawText());

            this.SpotInstruments = instruments;

            foreach (var universe in instruments.Universe)
            {
                // Builds "BASE/QUOTE" from the two token indices of the pair. First throws if
                // either index has no matching token, which aborts the whole spot load.
                var tokenName = instruments
                    .Tokens.Where(x => x.Index == universe.Tokens[0])
                    .Select(x => x.Name)
                    .First() + "/"
                                        + instruments
                                            .Tokens.Where(x =>
                                                x.Index == universe.Tokens[1]
                                            )
                                            .Select(x => x.Name)
                                            .First();

                // TryAdd keeps the first mapping for a name, so later refreshes never change an
                // existing pair here, while the asset-ID indexer below does overwrite.
                this.SpotTokensToUniverseMapping.TryAdd(tokenName, universe.Name);
                this.SpotUniverseToTokenMapping.TryAdd(universe.Name, tokenName);
                _spotCoinToAsset[tokenName] = 10_000 + universe.Index;
            }

            // Fixed pair added after the loop. TryAdd means a mapping the loop already produced
            // for this name wins over it.
            this.SpotTokensToUniverseMapping.TryAdd("PURR/USDC", "@71");
            this.SpotUniverseToTokenMapping.TryAdd("@71", "PURR/USDC");

            // Hack - maps special case for the USDC-USDC spot relationship to the normal name (normal name seen in exchange docs as well)
            this.SpotTokensToUniverseMapping.TryAdd("USDC", "@98");
            this.SpotUniverseToTokenMapping.TryAdd("@98", "USDC");
            // Fine for now - the exchange says that: "USDC only exists in spot as USDC/USDC for this subscription type"
            // So users will intentionally be pointed AT another format (can be seen as assetCtxs if you navigate the exch's API ref.)

            // populate step sizes as well
            try
            {
                // Step-size prices for spot are keyed by each context's own Coin field, not by the
                // normalized pair name.
                List<HyperLiquidAssetContext> assetContexts = SWSerializer.Deserialize<List<HyperLiquidAssetContext>>(spotMetaAndAssetCtxs.Result[1].GetRawText());

                foreach (var assetContext in assetContexts)
                {
                    this.CoinToPriceMappingForStepSize[assetContext.Coin] = assetContext.MarkPrice;
                }
            }
            catch (Exception ex)
            {
                CoinToPriceMappingForStepSize = null;
            }
            this.SpotInstruments = instruments;
        }

        private async Task GetPerpsSymbols(bool refreshAllDexes)
        {
            // A full refresh takes every dex. Otherwise it takes the null default-dex entry plus
            // dexes named in DexesInUse. Dexes are fetched one after another.
            foreach (var dex in Dexes.Where(x => refreshAllDexes || x == null || DexesInUse.Contains(x.Name)))
            {
                QueryResponseBase<List<JsonElement>> perpMetaAndAssetCtx =
                    await GetPerpsMetaAndAssetContexts(dex?.Name);

                HyperLiquidPerpInstrumentResponse instruments = SWSerializer.Deserialize<HyperLiquidPerpInstrumentResponse>(
                    perpMetaAndAssetCtx.Result[0].GetRawText());

                List<HyperLiquidAssetContext> assetContexts = SWSerializer.Deserialize<List<HyperLiquidAssetContext>>(
                    perpMetaAndAssetCtx.Result[1].GetRawText());

                int index = 0;
                foreach (var perpInst in instruments.Universe)
                {
                    // Each perp is stamped with its dex's collateral token and a zero-based
                    // position, which becomes its asset ID.
                    perpInst.CollateralToken = instruments.CollateralToken;
                    perpInst.Index = index++;
                    // A null IsDelisted is treated as tradeable; only an explicit true adds the
                    // name to the non-tradeable set.
                    if (perpInst.IsDelisted != null)
                    {
                        if (perpInst.IsDelisted.Value)
                        {
                            this.PerpInstrumentsThatAreNotTradeable.Add(perpInst.Name);
                        }
                    }

                    this.PerpInstruments[perpInst.Name] = perpInst;
                    _perpCoinToAsset[perpInst.Name] = perpInst.Index;
                }

                // populate step sizes as well
                int i = 0;
                try
                {
                    // Asset contexts are paired with universe entries by position, so context i
                    // gets the mark price for Universe[i].
                    foreach (var assetContext in assetContexts)
                    {
                        this.CoinToPriceMappingForStepSize[instruments.Universe[i].Name] = assetContext.MarkPrice;
                        i++;
                    }
                }
                catch (Exception ex)
                {
                    CoinToPriceMappingForStepSize = null;
                }

                // Margin tables from every dex fetched are merged by ID, later values overwriting
                // earlier ones.
                foreach (var marginTable in instruments.MarginTables)
                {
                    this.MarginTables[marginTable.Key] = marginTable.Value;
                }
            }
        }

        /// <summary>
        /// Takes the normalized "BASE/QUOTE" name and throws when the spot load has not produced
        /// it.
        /// </summary>
        public int GetSpotAssetIDFromSymbol(string symbol)
        {
            if (!_spotCoinToAsset.TryGetValue(symbol, out var assetId))
            {
                throw new System.Exception($"Could not look up spot asset ID for symbol {symbol} inside HyperLiquid MarketDataProvider.");
            }
            return assetId;
        }

        /// <summary>
        /// Takes the perp universe name and throws when no perp load has registered it.
        /// </summary>
        public int GetPerpAssetIDFromSymbol(string coin)
        {
            if (!_perpCoinToAsset.TryGetValue(coin, out var assetId))
            {
                throw new System.Exception($"Could not look up perp asset ID for coin {coin} inside HyperLiquid MarketDataProvider.");
            }
            return assetId;
        }

        public async Task<HyperliquidStatus> GetExchangeStatus()
        {
            QueryParameters queryParameters = new QueryParameters();
            queryParameters.EndPoint = "/info";
            queryParameters.Method = MITEVEX.Models.EngineModels.HttpMethod.Post;
            // Weight 2, matching the other light requests such as allMids and l2Book.
            queryParameters.Parameters.Add("type", "exchangeStatus");
            queryParameters.RateLimitTopicsAndWeight.Add(new RateLimitTopicAndWeight()
            {
                Shared = true,
                Topic = Requestor.SyncContext.SharedRateLimitTopic,
                Weight = 2
            });
            QueryResponseBase<HyperliquidStatus> res =
                await Requestor.Query<HyperliquidStatus>(queryParameters);
            return res.Result;
        }

        private async Task<QueryResponseBase<List<JsonElement>>> GetSpotMetaAndAssetContexts()
        {
            QueryParameters p = new QueryParameters();
            p.EndPoint = "/info";
            p.Method = MITEVEX.Models.EngineModels.HttpMethod.Post;
            p.Parameters.Add("type", "spotMetaAndAssetCtxs");
            p.RateLimitTopicsAndWeight.Add(new RateLimitTopicAndWeight()
            {
                Shared = true,
                Topic = Requestor.SyncContext.SharedRateLimitTopic,
                Weight = 20
            });
            QueryResponseBase<List<JsonElement>> qr =
                await Requestor.Query<List<JsonElement>>(p);
            return qr;
        }

        public async Task<QueryResponseBase<List<JsonElement>>> GetPerpsMetaAndAssetContexts(string? dexName)
        {
            QueryParameters p = new QueryParameters();
            p.EndPoint = "/info";
            p.Method = MITEVEX.Models.EngineModels.HttpMethod.Post;
            // A null name leaves "dex" out entirely, which targets the default dex.
            if (dexName != null)
            {
                p.Parameters.Add("dex", dexName); // Hyperliquid builder dex (empty string for default dex)
            }
            p.Parameters.Add("type", "metaAndAssetCtxs");
            p.RateLimitTopicsAndWeight.Add(new RateLimitTopicAndWeight()
            {
                Shared = true,
                Topic = Requestor.SyncContext.SharedRateLimitTopic,
                Weight = 20
            });
            QueryResponseBase<List<JsonElement>> qr =
                await Requestor.Query<List<JsonElement>>(p);
            return qr;
        }

        /// <summary>
        /// Queries each entry of Dexes in turn, the null entry meaning the default dex. A later dex
        /// overwrites any coin key an earlier one returned, and the merged result also replaces
        /// LastMidsFetched.
        /// </summary>
        public async Task<Dictionary<string, decimal?>> GetAllMidPrices()
        {
            Dictionary<string, decimal?> allMids = new Dictionary<string, decimal?>();
            foreach (var dex in Dexes)
            {
                foreach (var kvp in await GetMidPrices(dex?.Name))
                {
                    allMids[kvp.Key] = kvp.Value;
                }
            }
            this.LastMidsFetched = allMids;
            return allMids;
        }

        private async Task<Dictionary<string, decimal?>> GetMidPrices(string? dexName)
        {
            QueryParameters queryParameters = new QueryParameters();
            queryParameters.EndPoint = "/info";
            queryParameters.Method = MITEVEX.Models.EngineModels.HttpMethod.Post;
            if (dexName != null)
            {
                queryParameters.Parameters.Add("dex", dexName);
            }
            queryParameters.Parameters.Add("type", "allMids");
            queryParameters.RateLimitTopicsAndWeight.Add(new RateLimitTopicAndWeight()
            {
                Shared = true,
                Topic = Requestor.SyncContext.SharedRateLimitTopic,
                Weight = 2
            });
            QueryResponseBase<Dictionary<string, decimal?>> res =
                await Requestor.Query<Dictionary<string, decimal?>>(queryParameters);
            // A null result becomes an empty dictionary, so callers can iterate and TryGetValue
            // without null checks.
            return res.Result ?? new Dictionary<string, decimal?>();
        }
        /// <summary>
        /// Builds a trade-shaped record from the current mid price, stamped with the current time
        /// in milliseconds. It throws when the coin is missing or its mid is null.
        /// </summary>
        private async Task<HyperLiquidTrade> GetMidPriceInTradePocoFormat(string symbolExchange)
        {
            Dictionary<string, decimal?> mids = await this.GetMidPrices(this.GetDexNameFromSymbolExchange(symbolExchange));
            if (!mids.TryGetValue(symbolExchange, out var price) || price == null)
            {
                throw new System.Exception($"Could not find mid price on exchange Hyperliquid for exchange symbol {symbolExchange}");
            }

            return new HyperLiquidTrade()
            {
                Price = price.Value,
                Coin = symbolExchange,
                Time = TimeUtils.MillisecondsFromDateTimeUTC(SWDateTime.UTCNow)
            };
        }

        public async Task<HyperLiquidOrderbookMessage> GetOrderbookSnapshotFullPrecision(string symbolExchange)
        {
            QueryParameters queryParameters = new QueryParameters();
            queryParameters.EndPoint = "/info";
            queryParameters.Method = MITEVEX.Models.EngineModels.HttpMethod.Post;
            var dexName = this.GetDexNameFromSymbolExchange(symbolExchange);
            if (dexName != null)
            {
                queryParameters.Parameters.Add("dex", dexName);
            }
            queryParameters.Parameters.Add("type", "l2Book");
            queryParameters.Parameters.Add("coin", symbolExchange);
            queryParameters.RateLimitTopicsAndWeight.Add(new RateLimitTopicAndWeight()
            {
                Shared = true,
                Topic = Requestor.SyncContext.SharedRateLimitTopic,
                Weight = 2
            });
            QueryResponseBase<HyperLiquidOrderbookMessage> res =
                await Requestor.Query<HyperLiquidOrderbookMessage>(queryParameters);
            return res.Result;
        }

        /// <summary>
        /// Builds a two-level BBO from the top entry of each side of a fresh REST book. Both sides
        /// must contain at least one level.
        /// </summary>
        public async Task<HyperLiquidBBO> GetOrderbookPackagedAsBBO(string symbolExchange)
        {
            var orderBook = await this.GetOrderbookSnapshotFullPrecision(symbolExchange);

            return
            new HyperLiquidBBO()
            {
                Coin = orderBook.Coin,
                Levels = new List<HyperLiquidOrderbookLevel>(2)
                {
                    orderBook.Levels[0][0],
                    orderBook.Levels[1][0]
                },
                Time = orderBook.Time
            };
        }

        public async Task<List<HyperliquidCandleData>> GetCandles(
            string symbolExchange,
            DateTime startTime,
            DateTime endTime,
            string interval,
            Interval swInterval
        )
        {
            // Extra weight is the expected candle count, capped at 5,000, divided by 60 in integer
            // division. Example: an expected count of 1,440 adds 24, giving weight 44; any count
            // of 5,000 or more adds 83.
            int additionalRateLimitWeight = Math.Min(swInterval.GetExpectedResultCount(startTime, endTime), 5_000) / 60;

            HyperliquidCandleRequest candleRequest = new HyperliquidCandleRequest()
            {
                Coin = symbolExchange,
                Interval = interval,
                StartTime = TimeUtils.MillisecondsFromDateTimeUTC(startTime),
                EndTime = TimeUtils.MillisecondsFromDateTimeUTC(endTime)
            };

            QueryParameters queryParameters = new QueryParameters();
            queryParameters.EndPoint = "/info";
            queryParameters.Method = MITEVEX.Models.EngineModels.HttpMethod.Post;
            // Builder-dex symbols add the dex name; a plain coin leaves it out.
            var dexName = this.GetDexNameFromSymbolExchange(symbolExchange);
            if (dexName != null)
            {
                queryParameters.Parameters.Add("dex", dexName);
            }
            queryParameters.Parameters.Add("type", "candleSnapshot");
            queryParameters.Parameters.Add("req", candleRequest);
            queryParameters.RateLimitTopicsAndWeight.Add(new RateLimitTopicAndWeight()
            {
                Shared = true,
                Topic = Requestor.SyncContext.SharedRateLimitTopic,
                Weight = 20 + additionalRateLimitWeight
            });
            QueryResponseBase<List<HyperliquidCandleData>> res =
                await Requestor.Query<List<HyperliquidCandleData>>(queryParameters);
            return res.Result;
        }

        /// <summary>
        /// Pages through funding history, up to 500 requests. It stops on an empty batch or on a
        /// batch shorter than 500, and otherwise moves the start just past the newest time
        /// received. endTime stays fixed throughout.
        /// </summary>
        public async Task<List<HyperLiquidHistoricalFunding>> GetHistoricalFundingRates(string symbolExchange, DateTime startTime, DateTime? endTime)
        {
            List<HyperLiquidHistoricalFunding> allRates = new List<HyperLiquidHistoricalFunding>();
            int maxIterations = 500;
            for (int i = 0; i < maxIterations; i++)
            {
                List<HyperLiquidHistoricalFunding> batchRates = await GetHistoricalFunding(
                    symbolExchange,
                    startTime,
                    endTime
                );

                if (batchRates.Count == 0)
                {
                    break;
                }

                allRates.AddRange(batchRates);

                if (batchRates.Count < 500)
                {
                    break;
                }

                // One millisecond past the newest entry, so the next page does not repeat it.
                // Example: newest Time T gives a next start of T+1.
                long lastTime = batchRates.Max(x => x.Time) + 1;
                startTime = TimeUtils.DateTimeFromMilliseconds(lastTime);
            }

            return allRates;
        }
        private async Task<List<HyperLiquidHistoricalFunding>> GetHistoricalFunding(string symbolExchange, DateTime startTime, DateTime? endTime)
        {
            // Extra weight is the span in hours, rounded up and capped at 500, divided by 20.
            // Example: a 72-hour span adds 3, giving 23. A null end uses DateTime.UtcNow for this
            // estimate only.
            int additionalWeight = Math.Min((int)Math.Ceiling((endTime ?? DateTime.UtcNow).Subtract(startTime).TotalHours), 500) / 20;

            QueryParameters queryParameters = new QueryParameters();
            queryParameters.EndPoint = "/info";
            queryParameters.Method = MITEVEX.Models.EngineModels.HttpMethod.Post;
            var dexName = this.GetDexNameFromSymbolExchange(symbolExchange);
            if (dexName != null)
            {
                queryParameters.Parameters.Add("dex", dexName);
            }
            queryParameters.Parameters.Add("type", "fundingHistory");
            queryParameters.Parameters.Add("coin", symbolExchange);
            queryParameters.Parameters.Add("startTime", TimeUtils.MillisecondsFromDateTimeUTC(startTime));
            // With no endTime the request carries only startTime.
            if (endTime != null) queryParameters.Parameters.Add("endTime", TimeUtils.MillisecondsFromDateTimeUTC(endTime.Value));
            var rateLimit = new RateLimitTopicAndWeight()
            {
                Shared = true,
                Topic = Requestor.SyncContext.SharedRateLimitTopic,
                Weight = 20 + additionalWeight
            };
            queryParameters.RateLimitTopicsAndWeight.Add(rateLimit);
            QueryResponseBase<List<HyperLiquidHistoricalFunding>> res =
                await Requestor.Query<List<HyperLiquidHistoricalFunding>>(queryParameters);
            return res.Result;
        }

        /// <summary>
        /// Fetches one-minute candles for the 24 hours ending now, through GetCandles and its
        /// weighting.
        /// </summary>
        public async Task<List<HyperliquidCandleData>> Get24HMinuteCandles(string symbolExchange)
        {
            DateTime endTime = SWDateTime.UTCNow;
            return await GetCandles(symbolExchange, endTime.AddDays(-1), endTime, "1m", Interval.Minute);
        }

        /// <summary>
        /// Passes the full-book map and the socket's all-levels subscribe method to the base
        /// helper.
        /// </summary>
        public async Task SubscribeToAllOrderbookLevels(
            SWSubscribeType subscribeType,
            string symbolExchange,
            Func<HyperLiquidOrderbookMessage, Task> callBack
        )
        {
            await SubscribeToMarketDataTopic(
                _orderBookSubscribers,
                subscribeType,
                symbolExchange,
                callBack,
                _hyperLiquidMarketDataSocket.SubscribeToOrderbookAllLevels
            );
        }

        /// <summary>
        /// Trades also pass the mid-price-as-trade builder and the _trades cache to the base
        /// helper.
        /// </summary>
        public async Task SubscribeToTrades(SWSubscribeType subscribeType, string symbolExchange, Func<List<HyperLiquidTrade>, Task> callBack)
        {
            await SubscribeToMarketDataTopic(
                _tradeSubscribers,
                subscribeType,
                symbolExchange,
                callBack,
                _hyperLiquidMarketDataSocket.SubscribeToTradeFeed,
                this.GetMidPriceInTradePocoFormat,
                _trades
            );
        }

        public async Task SubscribeToAssetContext(SWSubscribeType subscribeType, string symbolExchange, Func<HyperLiquidAssetContextMessage, Task> callBack)
        {
            await SubscribeToMarketDataTopic(
                _assetContextSubscribers,
                subscribeType,
                symbolExchange,
                callBack,
                _hyperLiquidMarketDataSocket.SubscribeToAssetContext
            );
        }

        /// <summary>
        /// BBO subscriptions pass the REST book converted to a BBO as their extra function.
        /// </summary>
        public async Task SubscribeToBBOFeed(SWSubscribeType subscribeType, string symbolExchange, Func<HyperLiquidBBO, Task> callBack)
        {
            await SubscribeToMarketDataTopic(
                _bboSubscribers,
                subscribeType,
                symbolExchange,
                callBack,
                _hyperLiquidMarketDataSocket.SubscribeToBBO,
                this.GetOrderbookPackagedAsBBO
            );
        }

        /// <summary>
        /// Candles go through the base candle helper, keyed by interval and symbol rather than by
        /// coin.
        /// </summary>
        public async Task SubscribeToCandleFeed(SWSubscribeType subscribeType, ExchangeCandleSubscription exchangeCandleSubscription, Func<HyperliquidCandleData, Task> callBack)
        {
            await SubscribeToMarketCandles(
                _candleSubscribers,
                subscribeType,
                exchangeCandleSubscription,
                callBack,
                _hyperLiquidMarketDataSocket.SubscribeToCandles
            );
        }

        public override void Dispose()
        {
            if (_hyperLiquidMarketDataSocket != null)
            {
                // The event handler is detached before the socket is disposed, so the socket no
                // longer references this provider.
                _hyperLiquidMarketDataSocket.BosSocketStabilityReport -= OnBosSocketStabilityReport;
                _hyperLiquidMarketDataSocket.Dispose();
            }
            _publicDataUpdateTimer?.Dispose();
            // Cleared so a timer tick that finishes afterwards finds no timer to rearm.
            _publicDataUpdateTimer = null;
            base.Dispose();
        }

        /// <summary>
        /// A symbol with exactly one colon names a builder dex. Example: "abc:XYZ" gives "abc",
        /// while "BTC" or a symbol with two colons gives null, meaning the default dex.
        /// </summary>
        public string? GetDexNameFromSymbolExchange(string symbolExchange)
        {
            string[] splitExchange = symbolExchange.Split(':');
            if (splitExchange.Length == 2)
            {
                return splitExchange[0];
            }
            return null;
        }

        /// <summary>
        /// Matches by name, and the null-conditional skips the null default slot. Returns null for
        /// plain symbols or for names not in Dexes.
        /// </summary>
        public HyperliquidDex? GetDexFromSymbolExchange(string symbolExchange)
        {
            string? dexName = this.GetDexNameFromSymbolExchange(symbolExchange);
            if (dexName != null)
            {
                return this.Dexes.Where(x => x?.Name == dexName).FirstOrDefault();
            }
            return null;
        }
    }
}
