/*
 * Bridges one bot's event feeds to a single engine-side websocket, for the one bot GUID given at
 * construction. Each incoming subscription request is routed by channel to a handler. The handler
 * finds the bot through the BotFather session lookup and asks the bot to add or remove a
 * forwarding callback. When the bot reports success, the handler echoes a SubscriptionResponse.
 * The callbacks wrap each bot event in an SWSocketMessage and send it on the socket. Dispose sets
 * the shared _disposed flag, which silences both new requests and callbacks, and then asks the bot
 * to drop each subscription it holds for this manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MITEVEX.Engine.Algos.Bots;
using MITEVEX.Engine.Algos.Bots.Spreader;
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.Models.SubscriptionModels;

namespace MITEVEX.Engine.NewDelhi.SubscriptionManagers
{
    /// <summary>
    /// Holds one bot GUID and one socket for its whole lifetime. The bot keys its subscription
    /// records by this instance, as the GetSWSubscriptions(this) calls show.
    /// </summary>
    internal class BotSubscriptionManager : IDisposable
    {
        /// <summary>
        /// Set only by Dispose and never cleared. HandleSubscriptionRequest and every event
        /// callback check it before doing anything.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Source of session bots. The bot is looked up again by parsed GUID on every request and
        /// on teardown, never cached in a field.
        /// </summary>
        private readonly BotFather _botFather;
        private readonly ILogger _logger = default!;
        /// <summary>
        /// Kept as the raw string and parsed on each lookup. A malformed value therefore surfaces
        /// as an error reply for requests, and as a silent return in UnsubscribeFromAllFeeds.
        /// </summary>
        private string _botGuid;
        private EngineSideWebSocket _serverSocket = default!;

        internal BotSubscriptionManager(string botGuid, ILogger logger, BotFather botFather, EngineSideWebSocket serverSocket)
        {
            _botFather = botFather;
            _logger = logger;
            _botGuid = botGuid;
            _serverSocket = serverSocket;
        }

        /// <summary>
        /// Entry point for one client request. After disposal the request is dropped with no reply.
        /// The channel argument alone picks the handler, and the bot GUID always comes from the
        /// constructor, never from the request.
        /// </summary>
        internal async Task HandleSubscriptionRequest(SWSocketMessage sm, SWChannel channel)
        {
            if (_disposed)
                return;

            // The request's bool becomes the enum that each bot subscribe method takes: true means
            // Subscribe, false means Unsubscribe.
            var subscriptionType = sm.SubscriptionRequest.Subscribe ? SWSubscribeType.Subscribe : SWSubscribeType.Unsubscribe;
            switch (channel)
            {
                case SWChannel.botLogs:
                    {
                        await HandleBotLogsSubscription(sm, subscriptionType);
                        break;
                    }
                case SWChannel.botInfo:
                    {
                        await HandleBotInfoSubscription(sm, subscriptionType);
                        break;
                    }
                case SWChannel.botFeedback:
                    {
                        await HandleBotFeedbackSubscription(sm, subscriptionType);
                        break;
                    }
                case SWChannel.botOrders:
                    {
                        await HandleBotOrdersSubscription(sm, subscriptionType);
                        break;
                    }
                case SWChannel.botOrderPlacementFeedback:
                    {
                        await HandleBotOrderPlacementFeedbackSubscription(sm, subscriptionType);
                        break;
                    }
                case SWChannel.botFeedbackSnapshots:
                    {
                        await HandleBotFeedbackSnapshotsSubscription(sm, subscriptionType);
                        break;
                    }
                case SWChannel.spreadOrderbookSnapshots:
                    {
                        await HandleSpreadOrderbookSnapshotsSubscription(sm, subscriptionType);
                        break;
                    }
                case SWChannel.spreaderBotCandle:
                    {
                        await HandleSpreaderBotCandleSubscription(sm, subscriptionType);
                        break;
                    }
                default:
                    {
                        // Channels other than the eight bot channels get an error reply tied to
                        // the request's MessageId.
                        await SendErrorMessage($"Unknown Channel {channel}", sm);
                        break;
                    }
            }
        }


        private async Task HandleBotLogsSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await HandleBotSubscription(sm, subscriptionType, SubscribeToBotLogsNotifications);
        }

        private async Task HandleBotInfoSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await HandleBotSubscription(sm, subscriptionType, SubscribeToBotInfoNotifications);
        }

        private async Task HandleBotFeedbackSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await HandleBotSubscription(sm, subscriptionType, SubscribeToBotFeedbackNotifications);
        }

        private async Task HandleBotOrdersSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await HandleBotSubscription(sm, subscriptionType, SubscribeToBotOrderDeltas);
        }

        private async Task HandleBotOrderPlacementFeedbackSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await HandleBotSubscription(sm, subscriptionType, SubscribeToBotOrderPlacementFeedback);
        }

        private async Task HandleBotFeedbackSnapshotsSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await HandleBotSubscription(sm, subscriptionType, SubscribeToBotFeedbackSnapshot);
        }

        private async Task HandleSpreadOrderbookSnapshotsSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await HandleBotSubscription(sm, subscriptionType, SubscribeToSpreadOrderBookSnapshots);
        }

        private async Task HandleSpreaderBotCandleSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
        {
            await HandleBotSubscription(sm, subscriptionType, SubscribeToSpreaderBotCandles);
        }


        /// <summary>
        /// Shared path for all eight channels. It resolves the bot, which sends its own error reply
        /// on failure, then runs the channel-specific subscribe function. It replies with success
        /// only if that function returned true; a false result sends no reply of either kind.
        /// </summary>
        private async Task HandleBotSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType, Func<IBot, SWSubscribeType, Task<bool>> subscribeFunc)
        {
            var bot = await TryGetBotAndSendErrorMessageIfNotFound(_botGuid, sm.MessageId);
            if (bot != null &&
                await subscribeFunc(bot, subscriptionType))
            {
                await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, bot.GetBotGuid(), subscriptionType);
            }
        }




        /// <summary>
        /// Each subscribe function passes the same handler method whether it is subscribing or
        /// unsubscribing, so the bot receives an identical callback in both directions.
        /// </summary>
        private async Task<bool> SubscribeToBotLogsNotifications(IBot bot, SWSubscribeType subscriptionType)
        {
            return await bot.SubscribeToLogNotifications(subscriptionType, HandleBotLogs);
        }

        private async Task<bool> SubscribeToBotInfoNotifications(IBot bot, SWSubscribeType subscriptionType)
        {
            return await bot.SubscribeToBotInfoNotifications(subscriptionType, HandleBotInfo);
        }

        private async Task<bool> SubscribeToBotFeedbackNotifications(IBot bot, SWSubscribeType subscriptionType)
        {
            return await bot.SubscribeToBotFeedbackNotifications(subscriptionType, HandleBotFeedback);
        }

        private async Task<bool> SubscribeToBotOrderDeltas(IBot bot, SWSubscribeType subscriptionType)
        {
            return await bot.SubscribeToBotOrderDeltas(subscriptionType, HandleBotOrderDeltas);
        }

        private async Task<bool> SubscribeToBotOrderPlacementFeedback(IBot bot, SWSubscribeType subscriptionType)
        {
            // The order placement feedback channel maps onto the bot's trade feedback feed, whose
            // events arrive as BotTradeFeedbackDTO.
            return await bot.SubscribeToBotTradeFeedback(subscriptionType, HandleBotOrderPlacementFeedback);
        }

        /// <summary>
        /// Spreader-only channel: any bot that is not a SpreaderBot yields false, which
        /// HandleBotSubscription answers with no reply. The next two methods follow the same rule.
        /// </summary>
        private async Task<bool> SubscribeToBotFeedbackSnapshot(IBot bot, SWSubscribeType subscriptionType)
        {
            if (bot is SpreaderBot spreaderBot)
                return await spreaderBot.SubscribeToBotFeedbackSnapshot(subscriptionType, HandleBotFeedbackSnapshots);

            return false;
        }

        private async Task<bool> SubscribeToSpreadOrderBookSnapshots(IBot bot, SWSubscribeType subscriptionType)
        {
            if (bot is SpreaderBot spreaderBot)
                return await spreaderBot.SubscribeToSpreadOrderBookSnapshots(subscriptionType, HandleSpreaderBotOrderbookSnapshots);

            return false;
        }

        private async Task<bool> SubscribeToSpreaderBotCandles(IBot bot, SWSubscribeType subscriptionType)
        {
            if (bot is SpreaderBot spreaderBot)
                return await spreaderBot.SubscribeToSpreaderBotCandles(subscriptionType, HandleSpreaderBotCandles);

            return false;
        }

        /// <summary>
        /// Callbacks invoked from the bot's side. Once disposed, each returns a completed task so
        /// the event is dropped, not sent. Otherwise the socket's send task is returned without
        /// awaiting it here.
        /// </summary>
        private Task HandleBotLogs(BotLogEntryDTO botLogs)
        {
            if (_disposed)
                return Task.CompletedTask;

            return _serverSocket.Send(new SWSocketMessage { BotLogs = botLogs });
        }

        private Task HandleBotInfo(BotInfoDTO botInfo)
        {
            if (_disposed)
                return Task.CompletedTask;

            return _serverSocket.Send(new SWSocketMessage { BotInfo = botInfo });
        }

        private Task HandleBotFeedback(BotFeedbackDTO botFeedback)
        {
            if (_disposed)
                return Task.CompletedTask;

            return _serverSocket.Send(new SWSocketMessage { BotFeedback = botFeedback });
        }

        private Task HandleBotOrderDeltas(BotOrdersDTO botOrders)
        {
            if (_disposed)
                return Task.CompletedTask;

            return _serverSocket.Send(new SWSocketMessage { BotOrders = botOrders });
        }

        private Task HandleBotOrderPlacementFeedback(BotTradeFeedbackDTO botTradeFeedback)
        {
            if (_disposed)
                return Task.CompletedTask;

            return _serverSocket.Send(new SWSocketMessage { BotOrderPlacementFeedback = botTradeFeedback });
        }

        /// <summary>
        /// Snapshots share the BotFeedbackDTO type with live feedback but are placed in the
        /// BotFeedbackSnapshots field rather than BotFeedback.
        /// </summary>
        private Task HandleBotFeedbackSnapshots(BotFeedbackDTO botFeedbackSnapshot)
        {
            if (_disposed)
                return Task.CompletedTask;

            return _serverSocket.Send(new SWSocketMessage { BotFeedbackSnapshots = botFeedbackSnapshot });
        }

        private Task HandleSpreaderBotOrderbookSnapshots(SpreadOrderbookSnapshot orderbook)
        {
            if (_disposed)
                return Task.CompletedTask;

            return _serverSocket.Send(new SWSocketMessage { SpreadOrderbookSnapshots = orderbook });
        }

        private Task HandleSpreaderBotCandles(SpreadCandleDTOExtended candle)
        {
            if (_disposed)
                return Task.CompletedTask;

            return _serverSocket.Send(new SWSocketMessage { SpreadCandle = candle });
        }

        /// <summary>
        /// Two overloads with swapped parameter order. This one reads the id from the request
        /// message; the other takes a bare id, for callers that have only the id.
        /// </summary>
        private async Task SendErrorMessage(string message, SWSocketMessage sm)
        {
            await _serverSocket.CreateErrorMessageAndSendItBack(sm.MessageId, message);
        }

        private async Task SendErrorMessage(uint messageId, string message)
        {
            await _serverSocket.CreateErrorMessageAndSendItBack(messageId, message);
        }

        /// <summary>
        /// Lists the channels the bot currently records for this manager. If the bot cannot be
        /// resolved, an error reply is sent and an empty list is returned, so the list alone does
        /// not distinguish a missing bot from one with no subscriptions.
        /// </summary>
        internal async Task<List<SubscriptionStatusResponse>> RequestSubscriptionStatus(uint originalMessageId)
        {
            var subscriptionStatusResponses = new List<SubscriptionStatusResponse>();

            var bot = await TryGetBotAndSendErrorMessageIfNotFound(_botGuid, originalMessageId);
            if (bot != null)
            {
                var subs = bot.GetSWSubscriptions(this);
                // Each entry carries this manager's GUID string and the caller's message id.
                // Channel, symbol and currency come from the bot's own record.
                subscriptionStatusResponses.AddRange(subs.Select(x => new SubscriptionStatusResponse
                {
                    BotGuid = _botGuid,
                    OriginalMessageId = originalMessageId,
                    Channel = x.Channel,
                    SymbolSW = x.SymbolSW,
                    CurrencyType = x.CurrencyType,
                }).ToList());
            }
            return subscriptionStatusResponses;
        }

        /// <summary>
        /// Checks run in order: empty, then format, then session lookup. Each failure sends its own
        /// error reply with messageId and returns null. Example: "abc" fails Guid.TryParse, so the
        /// client gets "Invalid BotGuid format: abc". A well-formed GUID with no session bot gets
        /// "Could not find Bot with Guid: " followed by the string.
        /// </summary>
        private async Task<IBot?> TryGetBotAndSendErrorMessageIfNotFound(string? botGuidString, uint messageId)
        {
            if (string.IsNullOrEmpty(botGuidString))
            {
                await SendErrorMessage(messageId, "BotGuid must be populated on Bot subscription.");
                return null;
            }

            if (!Guid.TryParse(botGuidString, out var botGuid))
            {
                await SendErrorMessage(messageId, "Invalid BotGuid format: " + botGuidString);
                return null;
            }

            if (!_botFather.TryGetSessionBot(botGuid, out var bot))
            {
                await SendErrorMessage(messageId, "Could not find Bot with Guid: " + botGuidString);
                return null;
            }

            return bot;
        }

        /// <summary>
        /// Echoes BobId, APIKeyUniqueId and Channel from the original request and turns the
        /// subscribe type back into a bool. The GUID comes from the bot's GetBotGuid, not from the
        /// stored string.
        /// </summary>
        private async Task CreateSuccessfulSubscriptionResponseAndSendItBack(SWSocketMessage osr, Guid botGuid, SWSubscribeType subscribeType)
        {
            var sswr = new SubscriptionResponse()
            {
                BobId = osr.SubscriptionRequest.BobId,
                APIKeyUniqueId = osr.SubscriptionRequest.APIKeyUniqueId,
                OriginalMessageId = osr.MessageId,
                BotGuid = botGuid.ToString(),
                Channel = osr.SubscriptionRequest.Channel,
                Subscribe = subscribeType == SWSubscribeType.Subscribe,
                Success = true,
            };

            await _serverSocket.Send(new SWSocketMessage { SubscriptionResponse = sswr });
        }

        /// <summary>
        /// Teardown path with no request to answer. A failed parse or lookup just returns, and no
        /// error is sent on the socket. Each recorded channel goes back through the same subscribe
        /// function used to create it, with Unsubscribe, so the bot is handed the same handler
        /// references again.
        /// </summary>
        private async Task UnsubscribeFromAllFeeds()
        {
            try
            {
                var botGuid = _botGuid!;
                var botGuidParsed = Guid.TryParse(botGuid, out var guid);
                if (!botGuidParsed)
                    return;

                if (!_botFather.TryGetSessionBot(guid, out var bot))
                    return;

                // The bot's own record drives teardown, so only channels the bot actually holds
                // for this instance are touched.
                var subs = bot.GetSWSubscriptions(this);

                foreach (var sub in subs)
                {
                    // Channels are stored as text. A name that does not parse as SWChannel is
                    // logged as a warning, not thrown.
                    var parsed = Enum.TryParse(sub.Channel, out SWChannel subChannel);
                    if (parsed)
                    {
                        // Return values are ignored here. For a bot that is not a SpreaderBot, the
                        // three spreader channels just return false.
                        switch (subChannel)
                        {
                            case SWChannel.botLogs:
                                {
                                    await SubscribeToBotLogsNotifications(bot, SWSubscribeType.Unsubscribe);
                                    break;
                                }
                            case SWChannel.botInfo:
                                {
                                    await SubscribeToBotInfoNotifications(bot, SWSubscribeType.Unsubscribe);
                                    break;
                                }
                            case SWChannel.botFeedback:
                                {
                                    await SubscribeToBotFeedbackNotifications(bot, SWSubscribeType.Unsubscribe);
                                    break;
                                }
                            case SWChannel.botOrders:
                                {
                                    await SubscribeToBotOrderDeltas(bot, SWSubscribeType.Unsubscribe);
                                    break;
                                }
                            case SWChannel.botOrderPlacementFeedback:
                                {
                                    await SubscribeToBotOrderPlacementFeedback(bot, SWSubscribeType.Unsubscribe);
                                    break;
                                }
                            case SWChannel.botFeedbackSnapshots:
                                {
                                    await SubscribeToBotFeedbackSnapshot(bot, SWSubscribeType.Unsubscribe);
                                    break;
                                }
                            case SWChannel.spreadOrderbookSnapshots:
                                {
                                    await SubscribeToSpreadOrderBookSnapshots(bot, SWSubscribeType.Unsubscribe);
                                    break;
                                }
                            case SWChannel.spreaderBotCandle:
                                {
                                    await SubscribeToSpreaderBotCandles(bot, SWSubscribeType.Unsubscribe);
                                    break;
                                }
                        }
                    }
                    else
                    {
                        await _logger.LogWarningMessageOnce("Unexpected Channel " + sub.Channel + " encountered in " + GetType().Name, null);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from a bot's unsubscribe call, is logged here
                // rather than rethrown. Dispose does not await this task, so nothing else would
                // observe it.
                await _logger.Error(e, nameof(UnsubscribeFromAllFeeds));
            }
        }

        /// <summary>
        /// The flag is set before unsubscribing, so callbacks stop forwarding at once, even while
        /// the unsubscribe calls are still running.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;

            // The returned task is not awaited, so Dispose returns before the bot has necessarily
            // dropped the subscriptions.
            UnsubscribeFromAllFeeds();
        }
    }
}
