/*
 * Bridges one client web socket to the public market-data feeds of a single exchange connection.
 * Each incoming subscription request resolves that connection on first use, is dispatched by
 * channel to a handler, and the handler registers or removes one of this instance's callbacks with
 * it and then acknowledges the request on the socket. The callbacks wrap each pushed update into a
 * socket message and send it back over the same socket, so all traffic for this client shares one
 * socket. Disposal sets a flag that silences callbacks and new requests, then starts an unawaited
 * pass that removes every registration this instance still holds.
 */
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;

namespace MITEVEX.Engine.NewDelhi.SubscriptionManagers
{
    internal class PublicSubscriptionManager : IDisposable
    {
        /// <summary>
        /// Set only by Dispose; checked by the request entry point and by every callback so nothing
        /// is sent once disposal has begun.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Supplies only the exchange name and site used to look up the live connection in
        /// EnsureBobIsSet.
        /// </summary>
        private BobDTO _apiBob;
        private EngineSideWebSocket _webSocket;
        private readonly ILogger _logger;
        private readonly SubWay _subWay;
        /// <summary>
        /// Null until the first subscription request resolves it; the handlers and
        /// RequestSubscriptionStatus dereference it without a null check and rely on that earlier
        /// resolution.
        /// </summary>
        private Bob? _bob;

        /// <summary>
        /// Stores dependencies only; the exchange connection is not looked up here but on the first
        /// request.
        /// </summary>
        internal PublicSubscriptionManager(BobDTO apiBob, ILogger logger, SubWay subWay, EngineSideWebSocket webSocket)
        {
            _apiBob = apiBob;
            _webSocket = webSocket;
            _logger = logger;
            _subWay = subWay;
        }

        /// <summary>
        /// Entry point for one public subscribe or unsubscribe message; exceptions thrown by a
        /// handler, such as an unknown symbol or an unparsable candle interval, propagate to the
        /// caller and no success response is sent.
        /// </summary>
        internal async Task HandleSubscriptionRequest(SWSocketMessage sm, SWChannel channel)
        {
            if (_disposed) return;
            // Must run before the switch, because every handler dereferences _bob.
            await EnsureBobIsSet();

            // The request's boolean flag becomes the enum that every subscription method takes;
            // false means unsubscribe.
            SWSubscribeType subscriptionType = sm.SubscriptionRequest.Subscribe? SWSubscribeType.Subscribe : SWSubscribeType.UnSubscribe;
            // Dispatch uses the channel argument, while the default branch reports the channel
            // string carried in the request message.
            switch(channel)
            {
                case SWChannel.SWCurrency:
                    await HandleSWCurrenciesSubscription(sm, subscriptionType);
                    break;

                case SWChannel.SWInstrument:
                    await HandleSWInstrumentsSubscription(sm, subscriptionType);
                    break;

                case SWChannel.BBO:
                    await HandleBBOSubscription(sm, subscriptionType);
                    break;

                case SWChannel.SWPrice:
                    await HandleSWPriceSubscription(sm, subscriptionType);
                    break;

                case SWChannel.SWTrade:
                    await HandleSWTradeSubscription(sm, subscriptionType);
                    break;

                case SWChannel.SWTradeMetadatum:
                    await HandleSWTradeMetadatumSubscription(sm, subscriptionType);
                    break;

                case SWChannel.FullOrderBookSnapshot:
                    await HandleFullOrderbookSnapshotSubscription(sm, subscriptionType);
                    break;

                case SWChannel.FullOrderBookDelta:
                    await HandleFullOrderbookDeltaSubscription(sm, subscriptionType);
                    break;

                case SWChannel.CurrencyConverterPrice:
                    await HandleCurrencyConverterPriceSubscription(sm, subscriptionType);
                    break;

                case SWChannel.MarketCandle:
                    await HandleMarketCandleSubscription(sm, subscriptionType);
                    break;

                case SWChannel.BobInfo:
                    await HandleBobInfoSubscription(sm, subscriptionType);
                    break;

                case SWChannel.RestRequestFeedback:
                    await HandleRestRequestFeedbackSubscription(sm, subscriptionType);
                    break;

                case SWChannel.RateLimits:
                    await HandleRateLimitsSubscription(sm, subscriptionType);
                    break;

                default:
                    // Unrecognised channels are reported back to the client instead of throwing.
                    var error = $"Unknown Channel in public subscription manager: {sm.SubscriptionRequest.Channel}";
                    await _webSocket.LogErrorMessageAndSendToClient(error, sm);
                    break;
            }
        }

        #region Channel Handlers

        private async Task HandleSWCurrenciesSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            // Not awaited: these registration calls are synchronous, unlike most below.
            _bob.SubscribeToSWCurrenciesDeltas(subscriptionType, OnSWCurrenciesUpdated);
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
        }

        private async Task HandleSWInstrumentsSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            _bob.SubscribeToSWInstrumentDeltas(subscriptionType, OnSWInstrumentsUpdated);
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
        }

        private async Task HandleBBOSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            // A missing time interval becomes 0 through GetValueOrDefault; the same applies to the
            // price and trade-metadata handlers.
            await _bob.SubscribeToSWBBO(subscriptionType, sm.SubscriptionRequest.SymbolSW, OnBBO, sm.SubscriptionRequest.TimeIntervalMilliseconds.GetValueOrDefault());
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
        }

        private async Task HandleSWPriceSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await _bob.SubscribeToSWPrices(subscriptionType, sm.SubscriptionRequest.SymbolSW, OnSWPrice, sm.SubscriptionRequest.TimeIntervalMilliseconds.GetValueOrDefault());
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
        }

        private async Task HandleSWTradeSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await _bob.SubscribeToSWTrades(subscriptionType, sm.SubscriptionRequest.SymbolSW, OnSWTrade);
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
        }

        private async Task HandleSWTradeMetadatumSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await _bob.SubscribeToSWTradeMetadata(subscriptionType, sm.SubscriptionRequest.SymbolSW, OnSWTradeMetadatum, sm.SubscriptionRequest.TimeIntervalMilliseconds.GetValueOrDefault());
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
        }

        private async Task HandleFullOrderbookSnapshotSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            // The order-book subscription needs the full instrument object, not just the symbol,
            // so the symbol is resolved first; its default quantity currency type sets the
            // quantity currency.
            if(_bob.TryGetSWInstrumentInternal(sm.SubscriptionRequest.SymbolSW, out var instrument))
            {
                var request = new SWOrderBookSubscription(OnFullOrderbookSnapshot, instrument, instrument.DefaultQuantityCurrencyType);
                await _bob.SubscribeToSWFullOrderBook(subscriptionType, sm.SubscriptionRequest.SymbolSW, request);
                await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
            }
            else
            {
                // Thrown instead of reported to the client, so it surfaces through
                // HandleSubscriptionRequest without a success response.
                throw new Exception($"Could not retrieve SWInstrument for {sm.SubscriptionRequest.SymbolSW} on exchange {_bob.ExchangeName}");
            }
        }

        private async Task HandleFullOrderbookDeltaSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            if (_bob.TryGetSWInstrumentInternal(sm.SubscriptionRequest.SymbolSW, out var instrument))
            {
                // The delta update frequency is fixed at ms100 regardless of anything in the
                // request.
                var request = new SWOrderBookDeltasSubscription(OnFullOrderbookDeltaUpdate, instrument, instrument.DefaultQuantityCurrencyType, OrderbookUpdateFrequency.ms100);
                await _bob.SubscribeToSWFullOrderBookDeltas(subscriptionType, sm.SubscriptionRequest.SymbolSW, request);
                await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
            }
            else
            {
                throw new Exception($"Could not retrieve SWInstrument for {sm.SubscriptionRequest.SymbolSW} on exchange {_bob.ExchangeName}");
            }
        }

        private async Task HandleCurrencyConverterPriceSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await _bob.SubscribeToCurrencyConverterPrice(subscriptionType, sm.SubscriptionRequest.SymbolSW, OnCurrencyConverterPrice);
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
        }

        private async Task HandleMarketCandleSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            // The interval text must match an Interval member name, for example the one shown in
            // the message below; anything else aborts the request.
            if (!Enum.TryParse(sm.SubscriptionRequest.Interval, out Interval interval))
            { 
                throw new Exception($"Could not parse candle interval '{sm.SubscriptionRequest.Interval}'. Please provide an Interval e.g. '{Interval.Minutes}'.");
            }

            // Only symbol and interval are set; the callback is passed separately to the subscribe
            // call.
            var candleSub = new SWCandleSubscription()
            {
                SymbolSW = sm.SubscriptionRequest.SymbolSW,
                Interval = interval
            };

            await _bob.SubscribeToSWMarketCandles(subscriptionType, candleSub, OnMarketCandle);
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
        }

        private async Task HandleBobInfoSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            // Here the acknowledgement is sent before the registration is awaited, the reverse of
            // the order in most other handlers; HandleRateLimitsSubscription does the same.
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
            // The NewDelhi origin scope is passed for bob info, rest feedback and rate limits
            // alike, both when subscribing and when unsubscribing.
            await _bob.SubscribeToBobInfo(subscriptionType, OnBobInfo, SWOriginScope.NewDelhi);
        }

        private async Task HandleRestRequestFeedbackSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await _bob.SubscribeToRestRequestFeedback(subscriptionType, OnRestRequestFeedback, SWOriginScope.NewDelhi);
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
        }

        private async Task HandleRateLimitsSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, subscriptionType);
            await _bob.SubscribeToRateLimitUpdates(subscriptionType, OnRateLimitsChanged, SWOriginScope.NewDelhi);
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// The notification argument is not used: each call sends the complete current currency
        /// list read from _bob at that moment.
        /// </summary>
        private Task OnSWCurrenciesUpdated(SWCurrencyNotification swCurrencies)
        {
            // Also guards against a null _bob, unlike the per-item callbacks below, because this
            // callback reads from _bob itself.
            if (_disposed || _bob == null) return Task.CompletedTask;
            SWSocketMessage toSend = new SWSocketMessage();
            toSend.Currencies = _bob.GetSWCurrencies();
            return _webSocket.Send(toSend);
        }

        private Task OnSWInstrumentsUpdated(SWInstrumentsNotification swInstruments)
        {
            if (_disposed || _bob == null) return Task.CompletedTask;
            var toSend = new SWSocketMessage();
            // Sends every instrument known to _bob, each converted to its DTO, not just the
            // instruments that changed.
            toSend.Instruments = _bob.GetSWInstrumentsInternal().Select(x => x.GetDTO()).ToList();
            return _webSocket.Send(toSend);
        }

        /// <summary>
        /// Each per-item callback wraps the single update in a one-element list so it fits the
        /// socket message's list field.
        /// </summary>
        private Task OnBBO(BBODTO dto)
        {
            if (_disposed) return Task.CompletedTask;
            var toSend = new SWSocketMessage()
            {
                BBOs = new List<BBODTO> { dto }
            };
            return _webSocket.Send(toSend);
        }

        private Task OnSWPrice(SWPriceDTO dto)
        {
            if (_disposed) return Task.CompletedTask;
            var toSend = new SWSocketMessage()
            {
                Prices = new List<SWPriceDTO>() { dto }
            };
            return _webSocket.Send(toSend);
        }

        /// <summary>
        /// The parameter is nullable and is put into the list as given, without a null check.
        /// </summary>
        private Task OnSWTrade(SWTradeDTO? dto)
        {
            if (_disposed) return Task.CompletedTask;
            var toSend = new SWSocketMessage()
            {
                Trades = new List<SWTradeDTO> { dto }
            };
            return _webSocket.Send(toSend);
        }

        private Task OnSWTradeMetadatum(SWTradeMetadatumDTO? dto)
        {
            if (_disposed) return Task.CompletedTask;
            var toSend = new SWSocketMessage()
            {
                TradeMetadata = new List<SWTradeMetadatumDTO> { dto }
            };
            return _webSocket.Send(toSend);
        }

        private Task OnCurrencyConverterPrice(CurrencyConverterPrice dto)
        {
            if (_disposed) return Task.CompletedTask;
            var toSend = new SWSocketMessage()
            {
                CurrencyConverterPrices = new List<CurrencyConverterPrice> { dto }
            };
            return _webSocket.Send(toSend);
        }

        private Task OnMarketCandle(MarketCandleDTO dto)
        {
            if (_disposed) return Task.CompletedTask;
            var toSend = new SWSocketMessage()
            {
                MarketCandles = new List<MarketCandleDTO> { dto }
            };
            return _webSocket.Send(toSend);
        }

        private Task OnFullOrderbookSnapshot(OrderBookSnapshot dto)
        {
            if (_disposed) return Task.CompletedTask;
            var toSend = new SWSocketMessage()
            {
                FullOrderbookSnapshots = new List<OrderBookSnapshot> { dto }
            };
            return _webSocket.Send(toSend);
        }

        /// <summary>
        /// Deltas, bob info and rate-limit snapshots go into single-value fields rather than lists.
        /// </summary>
        private Task OnFullOrderbookDeltaUpdate(SWOrderBookUpdate dto)
        {
            if (_disposed) return Task.CompletedTask;
            var toSend = new SWSocketMessage()
            {
                FullOrderbookDeltas = dto
            };
            return _webSocket.Send(toSend);
        }

        private Task OnBobInfo(BobInfoDTO dto)
        {
            if (_disposed) return Task.CompletedTask;
            var toSend = new SWSocketMessage()
            {
                BobInfo = dto
            };
            return _webSocket.Send(toSend);
        }

        private Task OnRestRequestFeedback(RestRequestFeedbackDTO dto)
        {
            if (_disposed) return Task.CompletedTask;
            var toSend = new SWSocketMessage()
            {
                PublicRestRequestFeedback = new List<RestRequestFeedbackDTO> { dto }
            };
            return _webSocket.Send(toSend);
        }

        private Task OnRateLimitsChanged(RateLimitSnapshotDTO snapshot)
        { 
            if (_disposed) return Task.CompletedTask;
            var toSend = new SWSocketMessage()
            {
                PublicRateLimit = snapshot
            };
            return _webSocket.Send(toSend);
        }
        #endregion

        /// <summary>
        /// Lists the subscriptions _bob holds for this instance, keyed by passing this, and stamps
        /// each with the given message id so the client can match the reply;
        /// UnsubscribeFromAllFeeds passes 0 because it answers no message.
        /// </summary>
        internal List<SubscriptionStatusResponse> RequestSubscriptionStatus(uint originalMessageId)
        {
            // ToList materialises the result, so callers can unsubscribe while iterating without
            // changing the sequence being enumerated.
            return _bob.GetSWSubscriptions(this).Select(x => new SubscriptionStatusResponse
            {
                BobId = _bob.Id,
                OriginalMessageId = originalMessageId,
                Channel = x.Channel,
                SymbolSW = x.SymbolSW,
                CurrencyType = x.CurrencyType,
                Interval = x.Interval
            }).ToList();
        }

        /// <summary>
        /// Resolves the exchange connection once and caches it; later calls return at once, and a
        /// null result is looked up again on the next request.
        /// </summary>
        private async Task EnsureBobIsSet()
        {
            if(_bob == null)
            {
                // Uses the exchange name and site from the DTO given at construction.
                _bob = await _subWay.GetBobInternal(_apiBob.ExchangeName, _apiBob.ExchangeSite, true);
            }
        }

        /// <summary>
        /// Echoes bob id, message id, channel and symbol from the request so the client can
        /// correlate the reply; Success is always true because failures throw or are reported
        /// elsewhere.
        /// </summary>
        public async Task CreateSuccessfulSubscriptionResponseAndSendItBack(SWSocketMessage osr, SWSubscribeType subscribeType)
        {
            var toSend = new SWSocketMessage()
            {
                SubscriptionResponse = new SubscriptionResponse
                {
                    BobId = osr.SubscriptionRequest.BobId,
                    OriginalMessageId = osr.MessageId,
                    Channel = osr.SubscriptionRequest.Channel,
                    SymbolSW = osr.SubscriptionRequest.SymbolSW,
                    Subscribe = subscribeType == SWSubscribeType.Subscribe,
                    Success = true
                }
            };

            await _webSocket.Send(toSend);
        }

        /// <summary>
        /// Replays every current subscription as an unsubscribe through the same subscribe methods
        /// the handlers use, passing the same instance-method callbacks.
        /// </summary>
        private async Task UnsubscribeFromAllFeeds()
        {
            try
            {
                // Nothing was ever subscribed if the connection was never resolved.
                if (_bob == null) return;
                var subs = RequestSubscriptionStatus(0);
                foreach (var sub in subs)
                {
                    // Channels come back as strings and are parsed back to the enum; names that do
                    // not parse are only warned about.
                    if (Enum.TryParse(sub.Channel, out SWChannel channelAgain))
                    {
                        switch (channelAgain)
                        {
                            case SWChannel.SWCurrency:
                                _bob.SubscribeToSWCurrenciesDeltas(SWSubscribeType.UnSubscribe, OnSWCurrenciesUpdated);
                                break;

                            case SWChannel.SWInstrument:
                                _bob.SubscribeToSWInstrumentDeltas(SWSubscribeType.UnSubscribe, OnSWInstrumentsUpdated);
                                break;

                            case SWChannel.BBO:
                                // The interval passed when unsubscribing is 0, since it does not
                                // come from the stored subscription.
                                await _bob.SubscribeToSWBBO(SWSubscribeType.UnSubscribe, sub.SymbolSW, OnBBO, 0);
                                break;

                            case SWChannel.SWPrice:
                                await _bob.SubscribeToSWPrices(SWSubscribeType.UnSubscribe, sub.SymbolSW, OnSWPrice, 0);
                                break;

                            case SWChannel.SWTrade:
                                await _bob.SubscribeToSWTrades(SWSubscribeType.UnSubscribe, sub.SymbolSW, OnSWTrade);
                                break;

                            case SWChannel.SWTradeMetadatum:
                                await _bob.SubscribeToSWTradeMetadata(SWSubscribeType.UnSubscribe, sub.SymbolSW, OnSWTradeMetadatum, 0);
                                break;

                            case SWChannel.FullOrderBookSnapshot:
                                {
                                    // The request object is rebuilt with the same callback and the
                                    // instrument's default quantity currency; if the symbol no
                                    // longer resolves to an instrument, this subscription is
                                    // skipped silently.
                                    if (_bob.TryGetSWInstrumentInternal(sub.SymbolSW, out var instrument))
                                    {
                                        var request = new SWOrderBookSubscription(OnFullOrderbookSnapshot, instrument, instrument.DefaultQuantityCurrencyType);
                                        await _bob.SubscribeToSWFullOrderBook(SWSubscribeType.UnSubscribe, sub.SymbolSW, request);
                                    }
                                    break;
                                }

                            case SWChannel.FullOrderBookDelta:
                                {
                                    if (_bob.TryGetSWInstrumentInternal(sub.SymbolSW, out var instrument))
                                    {
                                        // Rebuilt with the same fixed ms100 frequency used when
                                        // subscribing.
                                        var request = new SWOrderBookDeltasSubscription(OnFullOrderbookDeltaUpdate, instrument, instrument.DefaultQuantityCurrencyType, OrderbookUpdateFrequency.ms100);
                                        await _bob.SubscribeToSWFullOrderBookDeltas(SWSubscribeType.UnSubscribe, sub.SymbolSW, request);
                                    }
                                    break;
                                }

                            case SWChannel.CurrencyConverterPrice:
                                await _bob.SubscribeToCurrencyConverterPrice(SWSubscribeType.UnSubscribe, sub.SymbolSW, OnCurrencyConverterPrice);
                                break;

                            case SWChannel.MarketCandle:
                                {
                                    // An interval that no longer parses skips just this entry via
                                    // continue and moves on to the next subscription.
                                    if (!Enum.TryParse(sub.Interval, out Interval interval))
                                    {
                                        continue;
                                    }

                                    var candleSub = new SWCandleSubscription
                                    {
                                        SymbolSW = sub.SymbolSW,
                                        Interval = interval
                                    };

                                    await _bob.SubscribeToSWMarketCandles(SWSubscribeType.UnSubscribe, candleSub, OnMarketCandle);
                                    break;
                                }

                            case SWChannel.BobInfo:
                                await _bob.SubscribeToBobInfo(SWSubscribeType.UnSubscribe, OnBobInfo, SWOriginScope.NewDelhi);
                                break;

                            case SWChannel.RestRequestFeedback:
                                await _bob.SubscribeToRestRequestFeedback(SWSubscribeType.UnSubscribe, OnRestRequestFeedback, SWOriginScope.NewDelhi);
                                break;

                            case SWChannel.RateLimits:
                                await _bob.SubscribeToRateLimitUpdates(SWSubscribeType.UnSubscribe, OnRateLimitsChanged, SWOriginScope.NewDelhi);
                                break;

                            // Channel names that parse but have no case here are ignored.
                            default:
                                break;
                        }
                    }
                    else
                    {
                        // Logged once rather than on every occurrence.
                        await _logger.LogWarningMessageOnce($"Unexpected Channel {sub.Channel} encountered in {this.GetType().Name}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the whole pass, so subscriptions after the failing one stay
                // registered; it is logged here and not rethrown.
                await _logger.Error(ex, nameof(UnsubscribeFromAllFeeds));
            }
        }

 
        /// <summary>
        /// Setting the flag first stops callbacks and new requests before unsubscription starts.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            // The unsubscription task is discarded, not awaited, so Dispose returns before the
            // feeds are actually removed; errors inside it are caught and logged by the method
            // itself.
            _ = UnsubscribeFromAllFeeds();
        }
    }
}
