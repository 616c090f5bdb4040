/*
 * Acts as a private exchange whose account data and actions come from a client-side back end.
 * Pushed updates arrive through a shared private socket, while queries and account actions go out
 * as HTTP calls through the base class's requestor. Init registers this object with the socket
 * under the API key's UniqueId, then connects the socket and initialises the requestor in
 * parallel. Socket pushes enter through the explicit IClientSidePrivatePipeline members, which
 * pass each one to the single downstream pipeline attached by RegisterClientSidePipeLine, or drop
 * it. Dispose unregisters from the socket under the same id and clears both references, so later
 * pushes do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.API;
using MITEVEX.Models.EngineModels.GeneralFeedback;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;

using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.ClientSide
{
    /// <summary>
    /// Implements IClientSidePrivatePipeline so the socket can call it as a receiver, and also
    /// holds another IClientSidePrivatePipeline to pass those calls on to; both roles use the same
    /// interface.
    /// </summary>
    internal class ClientSidePrivateExchange : PrivateExchangeBase, IClientSidePrivatePipeline
    {
        /// <summary>
        /// Downstream receiver of forwarded pushes. It is null until RegisterClientSidePipeLine
        /// runs and null again after Dispose, and every handler checks it before forwarding.
        /// </summary>
        private IClientSidePrivatePipeline _clientSidePipeline;
        /// <summary>
        /// Set once by the constructor and cleared by Dispose. Init and SubscribeToChannel use it
        /// without a null check, so they must not run after Dispose.
        /// </summary>
        private IClientSidePrivateBosSocket _clientSidePrivateSocket;

        /// <summary>
        /// Everything except the socket goes to the base class; the socket is only stored here and
        /// is not contacted until Init.
        /// </summary>
        public ClientSidePrivateExchange(IEngineBob bob, IEngineHttpRequestorBase requestor,
                                     IEngineExchangeServicePackage exchangeServicePackage,
                                     IClientSidePrivateBosSocket clientSidePrivateBosSocket,
                                     IEngineSubWay subWay, ISWFunnel sWFunnel)
                                     : base(bob: bob, requestor: requestor, 
                                           exchangeServicePackage: exchangeServicePackage, 
                                           subWay: subWay, sWFunnel: sWFunnel)
        {
            _clientSidePrivateSocket = clientSidePrivateBosSocket;
        }

        public override async Task Init()
        {
            // Registration comes before Connect, so this object is already listed under the key's
            // UniqueId when the socket connects. The cast requires Requestor.Key to be an
            // ApiKeyDTO; any other key type throws InvalidCastException here and in every method
            // below that builds an id-based endpoint.
            _clientSidePrivateSocket.RegisterPipeline(((ApiKeyDTO)Requestor.Key).UniqueId, this);

            // Both tasks are started before either is awaited, so the socket connection and
            // requestor initialisation run concurrently.
            var socketTask = _clientSidePrivateSocket.Connect();
            var requestorTask = Requestor.Init();
            // WhenAll waits for both tasks; if either faults, the await rethrows the first
            // exception, and the other task's completed work is not undone.
            await Task.WhenAll(socketTask, requestorTask);
        }

        internal void RegisterClientSidePipeLine(IClientSidePrivatePipeline pipeLine)
        {
            // Only one downstream pipeline is allowed for the object's lifetime. A second call
            // throws even if the same instance is passed again; only Dispose clears the field.
            if (_clientSidePipeline != null)
            {
                throw new Exception("Cannot register more than one with ClientSidePrivateExchange!");
            }

            _clientSidePipeline = pipeLine;
        }

        public async Task SubscribeToChannel(SWSubscribeType subscribeType, SWChannel channel)
        {
            // The subscription is sent with the same UniqueId that Init used to register this
            // object with the socket.
            await _clientSidePrivateSocket.SubscribeToChannel(subscribeType, ((ApiKeyDTO)Requestor.Key).UniqueId, channel);
        }

        Task IClientSidePrivatePipeline.HandleBalances(List<SWBalanceDTO> balances)
        {
            // The same guard appears in every handler below. When disposed or when no downstream
            // pipeline is attached, the push is dropped by returning a completed Task rather than
            // throwing, so the socket side always gets an awaitable result.
            if (_disposed || _clientSidePipeline == null)
            {
                return Task.CompletedTask;
            }

            // The downstream Task is returned directly rather than awaited here, so any exception
            // it raises surfaces to whoever awaits this call.
            return _clientSidePipeline.HandleBalances(balances);
        }

        Task IClientSidePrivatePipeline.HandlePositions(List<SWPositionAPIDTO> positions)
        {
            if (_disposed || _clientSidePipeline == null)
            {
                return Task.CompletedTask;
            }

            return _clientSidePipeline.HandlePositions(positions);
        }

        Task IClientSidePrivatePipeline.HandleOrders(List<SWOrderAPIDTO> orders)
        {
            if (_disposed || _clientSidePipeline == null)
            {
                return Task.CompletedTask;
            }

            return _clientSidePipeline.HandleOrders(orders);
        }

        Task IClientSidePrivatePipeline.HandleFills(List<SWFillAPIDTO> fills)
        {
            if (_disposed || _clientSidePipeline == null)
            {
                return Task.CompletedTask;
            }

            return _clientSidePipeline.HandleFills(fills);
        }

        /// <summary>
        /// Reconnection feedback follows the same forward-or-drop path as the data pushes, so it is
        /// lost if no downstream pipeline is attached yet.
        /// </summary>
        Task IClientSidePrivatePipeline.HandleReconFeedback(ReconTriesExceeded reconTriesExceeded)
        {
            if (_disposed || _clientSidePipeline == null)
            {
                return Task.CompletedTask;
            }

            return _clientSidePipeline.HandleReconFeedback(reconTriesExceeded);
        }

        Task IClientSidePrivatePipeline.HandleAccountInstruments(AccountInstrumentsNotification ain)
        {
            if (_disposed || _clientSidePipeline == null)
            {
                return Task.CompletedTask;
            }

            return _clientSidePipeline.HandleAccountInstruments(ain);
        }

        Task IClientSidePrivatePipeline.HandleRateLimit(RateLimitSnapshotDTO rateLimit)
        {
            if (_disposed || _clientSidePipeline == null)
            {
                return Task.CompletedTask;
            }

            return _clientSidePipeline.HandleRateLimit(rateLimit);
        }

        Task IClientSidePrivatePipeline.HandleSWExchangeInfo(SWExchangeInfoDTO swExchangeInfo)
        {
            if (_disposed || _clientSidePipeline == null)
            {
                return Task.CompletedTask;
            }

            return _clientSidePipeline.HandleSWExchangeInfo(swExchangeInfo);
        }

        Task IClientSidePrivatePipeline.HandleRequestorHealth(RequestorHealthDTO requestorHealth)
        {
            if (_disposed || _clientSidePipeline == null)
            {
                return Task.CompletedTask;
            }

            return _clientSidePipeline.HandleRequestorHealth(requestorHealth);
        }

        Task IClientSidePrivatePipeline.HandleRestRequestFeedback(List<RestRequestFeedbackDTO> feedback)
        {
            if (_disposed || _clientSidePipeline == null)
            {
                return Task.CompletedTask;
            }

            return _clientSidePipeline.HandleRestRequestFeedback(feedback);
        }

        public async Task<List<SWBalanceDTO>> GetSWBalances()
        {
            // Each read builds a GET under private/{UniqueId}/ with the account id in the path.
            // Only the Result of the requestor's reply is returned; any other fields of that reply
            // wrapper are discarded.
            var q = new QueryParameters
            {
                Method = HttpMethod.GET,
                EndPoint = $"private/{((ApiKeyDTO)Requestor.Key).UniqueId}/balances"
            };
            var result = await Requestor.Query<List<SWBalanceDTO>>(q);
            return result.Result;
        }

        public async Task<List<SWPositionAPIDTO>> GetSWPositions()
        {
            var q = new QueryParameters
            {
                Method = HttpMethod.GET,
                EndPoint = $"private/{((ApiKeyDTO)Requestor.Key).UniqueId}/positions"
            };
            var result = await Requestor.Query<List<SWPositionAPIDTO>>(q);
            return result.Result;
        }

        public async Task<List<SWOrderAPIDTO>> GetSWOrders()
        {
            var q = new QueryParameters
            {
                Method = HttpMethod.GET,
                EndPoint = $"private/{((ApiKeyDTO)Requestor.Key).UniqueId}/orders"
            };
            var result = await Requestor.Query<List<SWOrderAPIDTO>>(q);
            return result.Result;
        }

        public async Task<List<SWFillAPIDTO>> GetSWFills()
        {
            var q = new QueryParameters
            {
                Method = HttpMethod.GET,
                EndPoint = $"private/{((ApiKeyDTO)Requestor.Key).UniqueId}/fills"
            };
            var result = await Requestor.Query<List<SWFillAPIDTO>>(q);
            return result.Result;
        }

        /// <summary>
        /// The reply is typed as a ConcurrentHashSet, so entries that the element type's equality
        /// treats as equal end up as a single member.
        /// </summary>
        public async Task<ConcurrentHashSet<SupportedAccountTransfer>> GetSupportedAccountTransfers()
        {
            var q = new QueryParameters
            {
                Method = HttpMethod.GET,
                EndPoint = $"private/{((ApiKeyDTO)Requestor.Key).UniqueId}/account-transfers"
            };
            var result = await Requestor.Query<ConcurrentHashSet<SupportedAccountTransfer>>(q);
            return result.Result;
        }

        public async Task<ConcurrentHashSet<SupportedInternalTransfer>> GetSupportedInternalTransfers()
        {
            var q = new QueryParameters
            {
                Method = HttpMethod.GET,
                EndPoint = $"private/{((ApiKeyDTO)Requestor.Key).UniqueId}/internal-transfers"
            };
            var result = await Requestor.Query<ConcurrentHashSet<SupportedInternalTransfer>>(q);
            return result.Result;
        }

        public async Task<SWTransferFeedback> AccountTransfer(SWAccountTransfer transfer)
        {
            // Each POST serialises its request object with SWSerializer.SerializeIgnoreNull into
            // JsonToPost, which becomes the request body.
            var q = new QueryParameters
            {
                Method = HttpMethod.POST,
                EndPoint = $"private/{((ApiKeyDTO)Requestor.Key).UniqueId}/account-transfer",
                JsonToPost = SWSerializer.SerializeIgnoreNull(transfer)
            };
            var result = await Requestor.Query<SWTransferFeedback>(q);
            return result.Result;
        }


        public async Task<SWTransferFeedback> InternalTransfer(SWInternalTransfer transfer)
        {
            var q = new QueryParameters
            {
                Method = HttpMethod.POST,
                EndPoint = $"private/{((ApiKeyDTO)Requestor.Key).UniqueId}/internal-transfer",
                JsonToPost = SWSerializer.SerializeIgnoreNull(transfer)
            };
            var result = await Requestor.Query<SWTransferFeedback>(q);
            return result.Result;
        }

        public async Task<SWMarginAndLeverageFeedback> AdjustAccountInstrumentLeverage(string symbolSW, decimal leverage)
        {
            // Both arguments are wrapped in a request DTO, so the body carries the named fields
            // SymbolSW and Leverage rather than positional values.
            var q = new QueryParameters
            {
                Method = HttpMethod.POST,
                EndPoint = $"private/{((ApiKeyDTO)Requestor.Key).UniqueId}/instrument-leverage",
                JsonToPost = SWSerializer.SerializeIgnoreNull(new AdjustAccountInstrumentLeverageRequest { SymbolSW = symbolSW, Leverage = leverage })
            };
            var result = await Requestor.Query<SWMarginAndLeverageFeedback>(q);
            return result.Result;

        }

        public async Task<SWMarginAndLeverageFeedback> AdjustAccountInstrumentMarginMode(string symbolSW, MarginMode newMarginMode)
        {
            var q = new QueryParameters
            {
                Method = HttpMethod.POST,
                EndPoint = $"private/{((ApiKeyDTO)Requestor.Key).UniqueId}/instrument-margin-mode",
                JsonToPost = SWSerializer.SerializeIgnoreNull(new AdjustAccountInstrumentMarginModeRequest { SymbolSW = symbolSW, NewMarginMode = newMarginMode })
            };
            var result = await Requestor.Query<SWMarginAndLeverageFeedback>(q);
            return result.Result;
        }

        public async Task<SWMarginAndLeverageFeedback> AdjustPositionLeverage(string positionId, decimal leverage)
        {
            // Position-level calls identify their target by positionId, unlike the
            // instrument-level calls above, which use the symbol.
            var q = new QueryParameters
            {
                Method = HttpMethod.POST,
                EndPoint = $"private/{((ApiKeyDTO)Requestor.Key).UniqueId}/position-leverage",
                JsonToPost = SWSerializer.SerializeIgnoreNull(new AdjustPositionLeverageRequest { PositionId = positionId, Leverage = leverage })
            };
            var result = await Requestor.Query<SWMarginAndLeverageFeedback>(q);
            return result.Result;
        }

        public async Task<SWMarginAndLeverageFeedback> AdjustPositionMarginMode(string positionId, MarginMode newMarginMode)
        {
            var q = new QueryParameters
            {
                Method = HttpMethod.POST,
                EndPoint = $"private/{((ApiKeyDTO)Requestor.Key).UniqueId}/position-margin-mode",
                JsonToPost = SWSerializer.SerializeIgnoreNull(new AdjustPositionMarginModeRequest { PositionId = positionId, NewMarginMode = newMarginMode })
            };
            var result = await Requestor.Query<SWMarginAndLeverageFeedback>(q);
            return result.Result;
        }

        public async Task<SWMarginAndLeverageFeedback> TransferPositionMargin(string positionId, decimal amount)
        {
            var q = new QueryParameters
            {
                Method = HttpMethod.POST,
                EndPoint = $"private/{((ApiKeyDTO)Requestor.Key).UniqueId}/position-margin-transfer",
                JsonToPost = SWSerializer.SerializeIgnoreNull(new TransferPositionMarginRequest { PositionId = positionId, Amount = amount })
            };
            var result = await Requestor.Query<SWMarginAndLeverageFeedback>(q);
            return result.Result;
        }

        /// <summary>
        /// exchangeInstrumentKindWide is copied into the body unchanged; nothing in this method
        /// reads or interprets it.
        /// </summary>
        public async Task<SWPositionModeFeedback> ChangePositionMode(string symbolSW, PositionMode newPositionnMode, bool exchangeInstrumentKindWide)
        {
            var q = new QueryParameters
            {
                Method = HttpMethod.POST,
                EndPoint = $"private/{((ApiKeyDTO)Requestor.Key).UniqueId}/position-hedge-mode",
                JsonToPost = SWSerializer.SerializeIgnoreNull(new ChangePositionModeRequest { SymbolSW = symbolSW, NewPositionMode = newPositionnMode, ExchangeInstrumentKindWide = exchangeInstrumentKindWide })
            };

            var result = await Requestor.Query<SWPositionModeFeedback>(q);
            return result.Result;
        }

        public async Task<SWPlaceOrderFeedback> PlaceOrder(SWPlaceOrderDTO order)
        {
            // Order placement posts to private/orders with no UniqueId in the path, unlike the
            // account calls above; the body is the order object itself.
            var q = new QueryParameters
            {
                Method = HttpMethod.POST,
                EndPoint = $"private/orders",
                JsonToPost = SWSerializer.SerializeIgnoreNull(order)
            };

            var result = await Requestor.Query<SWPlaceOrderFeedback>(q);
            return result.Result;

        }

        public async Task<List<SWPlaceOrderFeedback>> PlaceBatchOrder(List<SWPlaceOrderDTO> orders)
        {
            // The whole list goes out in a single request body to the batch endpoint, and the
            // reply is read back as a list with one feedback entry per element.
            var q = new QueryParameters
            {
                Method = HttpMethod.POST,
                EndPoint = $"private/orders/batch",
                JsonToPost = SWSerializer.SerializeIgnoreNull(orders)
            };

            var result = await Requestor.Query<List<SWPlaceOrderFeedback>>(q);
            return result.Result;

        }

        public async Task<List<SWTradeFeedback>> CancelOrders(List<SWCancelOrder> orders)
        {
            // Cancellation is a DELETE that carries a JSON body, and it shares the batch path used
            // by PlaceBatchOrder. Each SWCancelOrder is converted to an SWCancelOrderDTO before
            // serialisation.
            var q = new QueryParameters
            {
                Method = HttpMethod.DELETE,
                EndPoint = $"private/orders/batch",
                JsonToPost = SWSerializer.SerializeIgnoreNull(orders.Select(x => new SWCancelOrderDTO(x)).ToList())
            };

            var result = await Requestor.Query<List<SWCancelOrderFeedback>>(q);
            // The reply is read as SWCancelOrderFeedback, and each element is cast to
            // SWTradeFeedback to build the declared List<SWTradeFeedback>.
            return result.Result.Cast<SWTradeFeedback>().ToList();
        }

        public override Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
        {
            // Completes synchronously with Valid set to true; validationParameter is not read and
            // no request is sent.
            return Task.FromResult(new SWApiKeyValidationResultInfo { Valid = true });
        }

        public override Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams)
        {
            throw new NotImplementedException("ClientSidePrivateExchange TODO GetHistoricalTrades");
        }

        public override void Dispose()
        {
            // Unregisters with the same UniqueId and instance that Init registered. The
            // null-conditional call skips the whole call, including the key cast, on a second
            // Dispose after the field has been cleared.
            _clientSidePrivateSocket?.UnregisterPipeline(((ApiKeyDTO)Requestor.Key).UniqueId, this);
            _clientSidePrivateSocket = null;
            // Clearing the downstream pipeline turns every handler above into a no-op for any push
            // that still arrives.
            _clientSidePipeline = null;
            // Base disposal runs last, after this class has released its own socket and pipeline
            // references.
            base.Dispose();
        }
    }
}
