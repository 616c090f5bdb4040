/*
 * Serves subscribe and unsubscribe requests for one execution algo, whose guid string is fixed
 * when the manager is built. A request goes from HandleSubscriptionRequest to a per-channel
 * wrapper, then to HandleAlgoSubscription. That method resolves the algo, which sends an error
 * reply on failure, and calls the algo's channel method with one of this class's handlers. Each
 * handler later forwards an algo notification over the socket, wrapped in a fresh SWSocketMessage.
 * Dispose sets a shared flag that silences new requests and all handlers, then starts an
 * unsubscribe from every channel the algo records for this manager.
 */
using MITEVEX.Engine.Algos.Execution;
using MITEVEX.Models.DTO.Algo.Execution;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;

namespace MITEVEX.Engine.NewDelhi.SubscriptionManagers;

internal class AlgoSubscriptionManager : IDisposable
{
    /// <summary>
    /// Read by HandleSubscriptionRequest and by every notification handler. Once it is true they do
    /// nothing, even if the algo keeps calling them.
    /// </summary>
    private bool _disposed;
    private readonly ILogger _logger;
    private readonly ExecutionAlgoManager _executionAlgoManager;
    /// <summary>
    /// Not checked here. It is parsed again on every request, so a bad value produces an error
    /// reply each time.
    /// </summary>
    private string? _algoGuid;
    private EngineSideWebSocket _serverSocket;

    internal AlgoSubscriptionManager(string? algoGuid, ILogger logger, ExecutionAlgoManager executionAlgoManager, EngineSideWebSocket serverSocket)
    {
        _logger = logger;
        _executionAlgoManager = executionAlgoManager;
        _algoGuid = algoGuid;
        _serverSocket = serverSocket;
    }

    /// <summary>
    /// sm.SubscriptionRequest must be non-null. A Subscribe of true becomes SUBSCRIBE and false
    /// becomes UNSUBSCRIBE, and the same path serves both.
    /// </summary>
    internal async Task HandleSubscriptionRequest(SWSocketMessage sm, SWChannel channel)
    {
        if(_disposed)
        {
            return;
        }

        var subscriptionType = sm.SubscriptionRequest!.Subscribe ? SWSubscribeType.SUBSCRIBE : SWSubscribeType.UNSUBSCRIBE;

        switch(channel)
        {
            case SWChannel.AlgoLogEntry:
                await HandleAlgoLogsSubscription(sm, subscriptionType);
                break;
            case SWChannel.AlgoInfo:
                await HandleAlgoInfoSubscription(sm, subscriptionType);
                break;
            case SWChannel.AlgoOrders:
                await HandleAlgoOrdersSubscription(sm, subscriptionType);
                break;
            case SWChannel.AlgoExchangeOrderPlacementFeedback:
                await HandleAlgoOrderPlacementFeedbackSubscription(sm, subscriptionType);
                break;
            case SWChannel.ExecutionAlgoFeedback:
                await HandleAlgoFeedbackSubscription(sm, subscriptionType);
                break;
            // Channels that are not algo channels reach here. The error reply carries the id of
            // the request.
            default:
                await SendErrorMessage($"Unknown Channel {channel}", sm);
                break;
        }
    }

    private async Task HandleAlgoLogsSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
    {
        await HandleAlgoSubscription(sm, subscriptionType, SubscribeToAlgoLogsNotifications);
    }

    private async Task HandleAlgoInfoSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
    {
        await HandleAlgoSubscription(sm, subscriptionType, SubscribeToAlgoInfoNotifications);
    }

    private async Task HandleAlgoOrdersSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
    {
        await HandleAlgoSubscription(sm, subscriptionType, SubscribeToAlgoOrderDeltas);
    }

    private async Task HandleAlgoOrderPlacementFeedbackSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
    {
        await HandleAlgoSubscription(sm, subscriptionType, SubscribeToAlgoOrderPlacementFeedback);
    }

    private async Task HandleAlgoFeedbackSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType)
    {
        await HandleAlgoSubscription(sm, subscriptionType, SubscribeToAlgoFeedback);
    }

    /// <summary>
    /// A success reply goes out only when the algo resolves and the channel call returns true. When
    /// the call returns false, this method sends nothing.
    /// </summary>
    private async Task HandleAlgoSubscription(SWSocketMessage sm, SWSubscribeType subscriptionType, Func<ISessionAlgo, SWSubscribeType, Task<bool>> subscribeFunc)
    {
        var algo = await TryGetAlgoAndSendErrorMessageIfNotFound(_algoGuid, sm.MessageId);
        if(algo != null && await subscribeFunc(algo, subscriptionType))
        {
            await CreateSuccessfulSubscriptionResponseAndSendItBack(sm, algo.GetAlgoGuid(), subscriptionType);
        }
    }

    private async Task<bool> SubscribeToAlgoLogsNotifications(ISessionAlgo algo, SWSubscribeType subscriptionType)
    {
        return await algo.SubscribeToLogNotifications(subscriptionType, HandleAlgoLogs);
    }

    private async Task<bool> SubscribeToAlgoInfoNotifications(ISessionAlgo algo, SWSubscribeType subscriptionType)
    {
        return await algo.SubscribeToInfoNotifications(subscriptionType, HandleAlgoInfo);
    }

    private async Task<bool> SubscribeToAlgoOrderDeltas(ISessionAlgo algo, SWSubscribeType subscriptionType)
    {
        return await algo.SubscribeToOrderDeltaNotifications(subscriptionType, HandleAlgoOrderDeltas);
    }

    private async Task<bool> SubscribeToAlgoOrderPlacementFeedback(ISessionAlgo algo, SWSubscribeType subscriptionType)
    {
        return await algo.SubscribeToOrderPlacementFeedbackNotifications(subscriptionType, HandleAlgoOrderPlacementFeedback);
    }

    private async Task<bool> SubscribeToAlgoFeedback(ISessionAlgo algo, SWSubscribeType subscriptionType)
    {
        return await algo.SubscribeToFeedbackNotifications(subscriptionType, HandleAlgoFeedback);
    }

    /// <summary>
    /// The algo invokes this as its notification callback. It returns the Send task without
    /// awaiting it, so the caller awaits the send, and after Dispose it returns an
    /// already-completed task.
    /// </summary>
    private Task HandleAlgoLogs(AlgoLogEntryDTO algoLogs)
    {
        if(_disposed)
        {
            return Task.CompletedTask;
        }

        return _serverSocket.Send(new SWSocketMessage()
        {
            AlgoLogs = algoLogs
        });
    }

    private Task HandleAlgoInfo(AlgoInfoDTO algoInfo)
    {
        if(_disposed)
        {
            return Task.CompletedTask;
        }

        return _serverSocket.Send(new SWSocketMessage()
        {
            AlgoInfo = algoInfo
        });
    }

    private Task HandleAlgoOrderDeltas(AlgoOrders algoOrders)
    {
        if(_disposed)
        {
            return Task.CompletedTask;
        }

        return _serverSocket.Send(new SWSocketMessage()
        {
            AlgoOrders = algoOrders
        });
    }

    private Task HandleAlgoOrderPlacementFeedback(AlgoOrderPlacementFeedback algoOrderPlacementFeedback)
    {
        if(_disposed)
        {
            return Task.CompletedTask;
        }

        return _serverSocket.Send(new SWSocketMessage()
        {
            AlgoOrderPlacementFeedback = algoOrderPlacementFeedback
        });
    }

    private Task HandleAlgoFeedback(ExecutionAlgoFeedbackDTO algoFeedback)
    {
        if(_disposed)
        {
            return Task.CompletedTask;
        }

        return _serverSocket.Send(new SWSocketMessage()
        {
            AlgoFeedback = algoFeedback
        });
    }

    /// <summary>
    /// Overload for callers that still hold the request message. The overload below takes a bare id
    /// for lookups that have only that.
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
    /// Lists only the subscriptions the algo has recorded for this manager instance. Each entry
    /// echoes messageId and this manager's guid string. If the algo can't be resolved, an error is
    /// sent and the list comes back empty.
    /// </summary>
    internal async Task<List<SubscriptionStatusResponse>> RequestSubscriptionStatus(uint messageId)
    {
        var subscriptionStatusResponses = new List<SubscriptionStatusResponse>();

        var algo = await TryGetAlgoAndSendErrorMessageIfNotFound(_algoGuid, messageId);

        if(algo != null)
        {
            var subscriptions = algo.GetSWSubscriptions(this);

            subscriptionStatusResponses.AddRange(subscriptions
                .Select(x => new SubscriptionStatusResponse
                {
                    AlgoGuid = _algoGuid,
                    OriginalMessageId = messageId,
                    Channel = x.Channel,
                    SymbolSW = x.SymbolSW,
                    CurrencyType = x.CurrencyType
                })
                .ToList());
        }

        return subscriptionStatusResponses;
    }

    /// <summary>
    /// Runs three checks in order, and the first failure sends its own error and returns null. Null
    /// and empty strings share one message. A value such as "abc" fails parsing and yields "Invalid
    /// AlgoGuid format: abc". A well-formed guid with no live algo yields "Could not find Algo".
    /// </summary>
    private async Task<ISessionAlgo?> TryGetAlgoAndSendErrorMessageIfNotFound(string? algoGuidString, uint messageId)
    {
        if(string.IsNullOrEmpty(algoGuidString))
        {
            await SendErrorMessage(messageId, "AlgoGuid must be populated on Algo subscription.");
            return null;
        }

        if(!Guid.TryParse(algoGuidString, out var algoGuid))
        {
            await SendErrorMessage(messageId, "Invalid AlgoGuid format: " + algoGuidString);
            return null;
        }

        if(!_executionAlgoManager.TryGetSessionAlgo(algoGuid, out var algo))
        {
            await SendErrorMessage(messageId, "Could not find Algo with Guid: " + algoGuidString);
            return null;
        }

        return algo;
    }

    /// <summary>
    /// BobId, APIKeyUniqueId and Channel are copied from the request. AlgoGuid comes from the
    /// parsed Guid, so an uppercase or braced input string is echoed back in lowercase hyphenated
    /// form.
    /// </summary>
    private async Task CreateSuccessfulSubscriptionResponseAndSendItBack(SWSocketMessage osr, Guid algoGuid, SWSubscribeType subscribeType)
    {
        var response = new SubscriptionResponse()
        {
            BobId = osr.SubscriptionRequest!.BobId,
            APIKeyUniqueId = osr.SubscriptionRequest.APIKeyUniqueId,
            OriginalMessageId = osr.MessageId,
            AlgoGuid = algoGuid.ToString(),
            Channel = osr.SubscriptionRequest.Channel,
            Subscribe = subscribeType == SWSubscribeType.SUBSCRIBE,
            Success = true
        };

        await _serverSocket.Send(new SWSocketMessage()
        {
            SubscriptionResponse = response
        });
    }

    /// <summary>
    /// Returns quietly if the guid is invalid or the algo no longer exists. Every exception is
    /// caught and logged, which matters because Dispose discards the returned task and nothing else
    /// would observe a failure.
    /// </summary>
    private async Task UnsubscribeFromAllFeeds()
    {
        try
        {
            if(!Guid.TryParse(_algoGuid, out var algoGuid) || !_executionAlgoManager.TryGetSessionAlgo(algoGuid, out var algo))
            {
                return;
            }

            // unsubscribe from subscriptions that target this address
            var subscriptions = algo.GetSWSubscriptions(this);

            foreach(var subscription in subscriptions)
            {
                // A stored channel string that does not name an SWChannel is logged once and
                // skipped, so one bad entry does not stop the rest.
                if(!Enum.TryParse(subscription.Channel, out SWChannel channel))
                {
                    await _logger.LogWarningMessageOnce($"Unexpected Channel {subscription.Channel} encountered in {GetType().Name}");
                    continue;
                }

                // Parsed channels that are not algo channels have no case and are passed over
                // without a log.
                switch(channel)
                {
                    case SWChannel.AlgoLogEntry:
                        await SubscribeToAlgoLogsNotifications(algo, SWSubscribeType.UNSUBSCRIBE);
                        break;
                    case SWChannel.AlgoInfo:
                        await SubscribeToAlgoInfoNotifications(algo, SWSubscribeType.UNSUBSCRIBE);
                        break;
                    case SWChannel.AlgoOrders:
                        await SubscribeToAlgoOrderDeltas(algo, SWSubscribeType.UNSUBSCRIBE);
                        break;
                    case SWChannel.AlgoExchangeOrderPlacementFeedback:
                        await SubscribeToAlgoOrderPlacementFeedback(algo, SWSubscribeType.UNSUBSCRIBE);
                        break;
                    case SWChannel.ExecutionAlgoFeedback:
                        await SubscribeToAlgoFeedback(algo, SWSubscribeType.UNSUBSCRIBE);
                        break;
                }
            }
        }
        catch(Exception e)
        {
            await _logger.Error(e, "UnsubscribeFromAllFeeds");
        }
    }

    /// <summary>
    /// The flag is set before unsubscribing begins, so notifications that arrive during that step
    /// are dropped. The task is not awaited, so Dispose returns before the unsubscription finishes.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;

        _ = UnsubscribeFromAllFeeds();
    }
}
