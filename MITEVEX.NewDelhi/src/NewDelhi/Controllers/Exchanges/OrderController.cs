/*
 * Exposes HTTP endpoints for placing and cancelling orders on exchange accounts. Placement looks
 * up the account's SWExchangeDTO by key through GetSWExchangeDTO, checks that it is initialised,
 * and resolves the live SWExchangeBase from _subWay. It then converts the request with
 * CreatePlaceOrder and awaits the exchange. Batch placement groups orders by account key, starts
 * one batch per account concurrently, and rejects unloaded accounts per order instead of failing
 * the request. Cancellation bypasses the account lookup and goes through _sWFunnel.
 * ArgumentException maps to 400; any other exception is logged and maps to 500.
 */
using Microsoft.AspNetCore.Mvc;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.NewDelhi.Controllers.Exchanges
{
    /// <summary>
    /// Each action's route is appended to this prefix, so orders/batch is served at
    /// api/private/orders/batch.
    /// </summary>
    [Route("api/private")]
    [ApiController]
    public class OrderController : ControllerBase
    {
        private readonly ILogger _logger;
        /// <summary>
        /// _subWay supplies both the exchange DTO list and the live exchange instances; _sWFunnel
        /// is used only by the two cancellation actions.
        /// </summary>
        private readonly SubWay _subWay;
        private readonly SWFunnel _sWFunnel;

        public OrderController(ILogger logger, SubWay subWay, SWFunnel sWFunnel)
        {
            _logger = logger;
            _subWay = subWay;
            _sWFunnel = sWFunnel;
        }

        [HttpPost]
        [Route("orders")]
        public async Task<ActionResult<SWPlaceOrderFeedback>> PlaceOrder([FromBody] SWPlaceOrderDTO placeOrderDTO)
        {
            try
            {
                if (placeOrderDTO == null)
                {
                    return BadRequest("Order details are required.");
                }

                // Returns null when no loaded exchange DTO has a UniqueId equal to the request's
                // ApiKeyUniqueId.
                SWExchangeDTO? swExchangeDTO = await GetSWExchangeDTO(placeOrderDTO.ApiKeyUniqueId);

                if (swExchangeDTO == null)
                {
                    return NotFound($"Could not find SWExchange with uniqueId {placeOrderDTO.ApiKeyUniqueId}");
                }

                // An account that is known but not yet initialised gets a 400, as opposed to the
                // 404 for an unknown key.
                if (swExchangeDTO.Initialised == false)
                {
                    return BadRequest($"SWExchange with uniqueId {placeOrderDTO.ApiKeyUniqueId} is not yet loaded. Please load the exchange first.");
                }

                // An initialised DTO with no live instance is treated as an internal
                // inconsistency, so it goes to the generic handler and returns 500 instead of 400.
                if (_subWay.TryGetSWExchangeInternal(swExchangeDTO, out SWExchangeBase swExchange) == false)
                {
                    // This should not happen hence a higher level error is thrown
                    throw new InvalidOperationException("SWExchange not loaded");
                }

                // Throws ArgumentException for any order type other than Market or Limit, which
                // the catch below turns into a 400.
                SWPlaceOrder swPlaceOrder = CreatePlaceOrder(placeOrderDTO);

                SWPlaceOrderFeedback feedback = await swExchange.PlaceOrder(swPlaceOrder);

                return Ok(feedback);
            }
            catch (ArgumentException e)
            {
                // The exception message is returned to the client as the 400 body.
                return BadRequest(e.Message);
            }
            catch (Exception e)
            {
                // The full exception is logged under the action name, while the client only
                // receives a generic message.
                await _logger.Error(e, nameof(PlaceOrder));
                return StatusCode(500, "An error occurred while processing your request.");
            }        
        }

        [HttpPost]
        [Route("orders/batch")]
        public async Task<ActionResult<SWPlaceOrderFeedback>> PlaceBatchOrder([FromBody] List<SWPlaceOrderDTO> placeOrderDTOs)
        {
            try
            {
                // Null entries are dropped without notice, so a list made up only of nulls gets
                // the same 400 as an empty one.
                List<SWPlaceOrderDTO> safePlaceOrderDTOs = placeOrderDTOs.Where(dto => dto != null).ToList();

                if (safePlaceOrderDTOs.Count == 0)
                {
                    return BadRequest("Order details are required.");
                }

                List<SWPlaceOrderFeedback> feedbacks = new List<SWPlaceOrderFeedback>();

                List<Task<List<SWPlaceOrderFeedback>>> batchOrdersTasks = new List<Task<List<SWPlaceOrderFeedback>>>();

                // Every order is built once before any account batch starts, so an unsupported
                // order type fails the request before anything is placed.
                _ = safePlaceOrderDTOs.Select(CreatePlaceOrder).ToList();

                // Example: keys A, B, A form two groups. A holds the first and third orders in
                // their original order, and B holds the second.
                foreach (IGrouping<string, SWPlaceOrderDTO> exchangeOrders in safePlaceOrderDTOs.GroupBy(g => g.ApiKeyUniqueId).ToList())
                {
                    // Orders are built a second time here; the earlier pass only validates them
                    // and discards its results.
                    List<SWPlaceOrder> swPlaceOrders = exchangeOrders.Select(CreatePlaceOrder).ToList();

                    SWExchangeDTO? swExchangeDTO = await GetSWExchangeDTO(exchangeOrders.Key);

                    // A missing or uninitialised account does not fail the request: every order
                    // for it gets a Rejected feedback and the loop moves on.
                    if (swExchangeDTO == null || swExchangeDTO.Initialised == false)
                    {
                        feedbacks.AddRange(CreateBatchPlacementFailureFeedback(swPlaceOrders));
                        continue;
                    }

                    if (_subWay.TryGetSWExchangeInternal(swExchangeDTO, out SWExchangeBase swExchange) == false)
                    {
                        feedbacks.AddRange(CreateBatchPlacementFailureFeedback(swPlaceOrders));
                        continue;
                    }

                    // The task is stored without being awaited, so batches for different accounts
                    // run at the same time.
                    batchOrdersTasks.Add(swExchange.PlaceBatchOrder(swPlaceOrders));
                }

                // If this await throws, the whole request falls to the catch blocks below, and
                // rejections already gathered for unloaded accounts are not returned.
                await Task.WhenAll(batchOrdersTasks).WithAggregatedExceptions();

                foreach (Task<List<SWPlaceOrderFeedback>> orderTask in batchOrdersTasks)
                {
                    // The response lists rejections for unloaded accounts first, followed by each
                    // placed batch's results in group order.
                    feedbacks.AddRange(orderTask.Result);
                }

                return Ok(feedbacks);
            }
            catch (ArgumentException e)
            {
                return BadRequest(e.Message);
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(PlaceBatchOrder));
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpDelete("orders/batch")]
        public async Task<ActionResult<List<SWCancelOrderFeedback>>> CancelOrders([FromBody] List<SWCancelOrderDTO> cancelOrderDTOs)
        {
            // A null or empty body is rejected before the try block, so it is never logged as an
            // error.
            if (cancelOrderDTOs == null || cancelOrderDTOs.Any() == false)
            {
                return BadRequest("No orders provided for cancellation.");
            }

            try
            {
                List<SWCancelOrder> swCancelOrders = new List<SWCancelOrder>();

                foreach (SWCancelOrderDTO cancelOrderDTO in cancelOrderDTOs)
                {
                    // Only the account key and order id are taken from the request.
                    SWCancelOrder swCancelOrder = new()
                    {
                        ApiKeyUniqueId = cancelOrderDTO.ApiKeyUniqueId,
                        OrderId = cancelOrderDTO.OrderId
                    };

                    // Cancellations are tagged with the same ITF source as placements.
                    swCancelOrder.AddOrderCreationSource(OrderCreationSource.ITF);

                    swCancelOrders.Add(swCancelOrder);
                }

                List<SWTradeFeedback> allFeedbacks = await _sWFunnel.CancelOrders(swCancelOrders);

                // The funnel returns the base feedback type, so each item is cast to the cancel
                // feedback type.
                return Ok(allFeedbacks.Cast<SWCancelOrderFeedback>());
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(CancelOrders));
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpDelete]
        [Route("orders/all")]
        public async Task<ActionResult<List<SWCancelOrderFeedback>>> CancelAllOrders()
        {
            try
            {
                // The request carries no filter, so which orders are cancelled is left entirely to
                // the funnel.
                List<SWTradeFeedback> feedbacks = await _sWFunnel.CancelAllOrders();

                return Ok(feedbacks.Cast<SWCancelOrderFeedback>());
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(CancelAllOrders));
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        private async Task<SWExchangeDTO?> GetSWExchangeDTO(string uniqueId)
        {
            // The full exchange list is fetched on every call. If two entries share a UniqueId,
            // the first one wins.
            List<SWExchangeDTO> exchanges = await _subWay.GetSWExchangeDTOs();

            return exchanges.FirstOrDefault(x => x.UniqueId == uniqueId);
        }

        private SWPlaceOrder CreatePlaceOrder(SWPlaceOrderDTO placeOrderDTO)
        {
            // Limit fields are nullable in the DTO and fall back to their default values. For
            // example, a limit order sent without a price gets Price 0 and PostOnly false.
            SWPlaceOrder swPlaceOrder = placeOrderDTO.OrderType switch
            {
                OrderType.Market => new SWPlaceMarketOrder(),
                
                OrderType.Limit => new SWPlaceLimitOrder()
                {
                    Price = placeOrderDTO.Price.GetValueOrDefault(),
                    TimeInForce = placeOrderDTO.TimeInForce.GetValueOrDefault(),
                    PostOnly = placeOrderDTO.PostOnly.GetValueOrDefault(),
                    ExpiryDateTimeUTC = placeOrderDTO.ExpiryDateTimeUTC.GetValueOrDefault()
                },

                _ => throw new ArgumentException("Only market and limit orders are currently supported.", nameof(placeOrderDTO.OrderType))
            };


            swPlaceOrder.SymbolSW = placeOrderDTO.SymbolSW;
            swPlaceOrder.Quantity = placeOrderDTO.Quantity;
            swPlaceOrder.OrderSide = placeOrderDTO.OrderSide;
            swPlaceOrder.MarginMode = placeOrderDTO.MarginMode;
            swPlaceOrder.ReduceOnly = placeOrderDTO.ReduceOnly;
            swPlaceOrder.AddOrderCreationSource(OrderCreationSource.ITF);

            // Sells are stored with a negative quantity whatever sign the client sent: 5 and -5
            // both become -5. Buys keep the sign as sent.
            if (swPlaceOrder.OrderSide == OrderSide.Sell)
            {
                swPlaceOrder.Quantity = -1 * Math.Abs(swPlaceOrder.Quantity);
            }

            return swPlaceOrder;
        }

        private List<SWPlaceOrderFeedback> CreateBatchPlacementFailureFeedback(List<SWPlaceOrder> swCancelOrders)
        {
            List<SWPlaceOrderFeedback> feedbacks = new();

            foreach (SWPlaceOrder swPlaceOrder in swCancelOrders)
            {
                // No exchange was resolved for these orders, so the exchange name and site are set
                // to Unknown.
                SWPlaceOrderFeedback feedback = new SWPlaceOrderFeedback(swPlaceOrder, ExchangeName.Unknown, ExchangeSite.Unknown)
                {
                    TradeState = TradeState.Rejected,
                    ErrorMessage = $"Account not loaded. Please load account and try again."
                };

                feedbacks.Add(feedback);
            }

            return feedbacks;
        }
    }
}
