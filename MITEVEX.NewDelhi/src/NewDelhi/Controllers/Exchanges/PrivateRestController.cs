/*
 * Exposes the private, per-API-key operations of the exchange layer as REST endpoints under
 * api/private, such as listing and loading exchanges, reading balances, positions, orders and
 * fills, moving funds, and changing leverage, margin mode and position mode. Every keyed action
 * uses the same path: it fetches the current list of SWExchangeDTO from SubWay, picks the entry
 * whose UniqueId equals the route value, and rejects a missing or uninitialised entry. It then
 * asks SubWay for the matching internal exchange object and forwards the call. The only state the
 * actions share is the injected SubWay, and each request repeats the lookup from scratch, so an
 * exchange must be loaded through the load endpoint before any other keyed call can get past the
 * Initialised check.
 */
using Microsoft.AspNetCore.Mvc;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.API;
using MITEVEX.Models.EngineModels.GeneralFeedback;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.NewDelhi.Controllers.Exchanges
{
    /// <summary>
    /// All actions below sit under this prefix, for example GET api/private/abc/balances. Because
    /// of ApiController, ASP.NET Core turns invalid model state into a 400 response before an
    /// action body runs.
    /// </summary>
    [Route("api/private")]
    [ApiController]
    public class PrivateRestController : ControllerBase
    {
        /// <summary>
        /// Unlike the standard logging interfaces, this logger's Error takes the exception plus the
        /// action name and is awaited. Every catch block calls it before returning its error
        /// status, and an exception thrown by the logger itself is not caught.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// The one collaborator for data. It supplies the list of exchange DTOs and resolves a DTO
        /// to the internal exchange object that does the actual work.
        /// </summary>
        private readonly SubWay _subWay;

        /// <summary>
        /// Both dependencies are handed in through constructor injection, and the controller holds
        /// on to them for the lifetime of the request.
        /// </summary>
        public PrivateRestController(ILogger logger, SubWay subWay)
        {
            _logger = logger;
            _subWay = subWay;
        }


        /// <summary>
        /// Returns every exchange DTO SubWay knows about, loaded or not, so a client can find the
        /// UniqueId it needs for the keyed routes. Any failure is logged and becomes a bare 500.
        /// </summary>
        [HttpGet("exchanges")]
        public async Task<ActionResult<List<SWExchangeDTO>>> GetSWExchanges()
        {
            try
            {
                var exchanges = await _subWay.GetSWExchangeDTOs();
                return Ok(exchanges);
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(GetSWExchanges));
                return StatusCode(500);
            }
        }

        /// <summary>
        /// Loads the keys of one exchange and returns its DTO as it stands after the load. Unlike
        /// the other keyed actions, it does not require the exchange to be Initialised, because
        /// this is the call that brings it into that state.
        /// </summary>
        [HttpPost("{apiKeyUniqueId}/load")]
        public async Task<ActionResult<SWExchangeDTO>> LoadSWExchange(string apiKeyUniqueId)
        {
            try
            {
                // The lookup compares strings with ==, so it is ordinal and case-sensitive. If two
                // entries share a UniqueId, FirstOrDefault takes the first one.
                var exchanges = await _subWay.GetSWExchangeDTOs();
                var exchange = exchanges
                    .Where(x => x.UniqueId == apiKeyUniqueId)
                    .FirstOrDefault();

                if (exchange == null)
                {
                    return NotFound($"Could not find SWExchange with uniqueId " + apiKeyUniqueId);
                }

                // LoadKeys takes a list of ApiKeyDTO, so the found SWExchangeDTO is passed in a
                // one-element list. This compiles only because SWExchangeDTO can be assigned to
                // ApiKeyDTO.
                await _subWay.LoadKeys(new List<ApiKeyDTO> { exchange });

                // The list is fetched again and searched a second time, so the response reflects
                // the state after LoadKeys, for example Initialised, instead of the snapshot taken
                // before loading.
                exchanges = await _subWay.GetSWExchangeDTOs();
                exchange = exchanges
                    .Where(x => x.UniqueId == apiKeyUniqueId)
                    .FirstOrDefault();

                return Ok(exchange);
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(LoadSWExchange));
                return StatusCode(500);
            }
        }


        #region Private APIs
        /// <summary>
        /// Shared lookup that the balances, positions, orders and fills actions use. It returns
        /// null when no UniqueId matches. The transfer and adjustment actions further down repeat
        /// the same lookup inline.
        /// </summary>
        private async Task<SWExchangeDTO?> GetSWExchangeDTO(string uniqueId)
        {
            var exchanges = await _subWay.GetSWExchangeDTOs();
            return exchanges
                .Where(x => x.UniqueId == uniqueId)
                .FirstOrDefault();
        }

        /// <summary>
        /// Reads the balances of a loaded exchange. The checks run in a fixed order: blank id gives
        /// 400, unknown id gives 404, not initialised gives 404, and a failure to resolve the
        /// internal object gives 500.
        /// </summary>
        [HttpGet("{apiKeyUniqueId}/balances")]
        public async Task<ActionResult<List<SWBalanceDTO>>> GetBalances(string apiKeyUniqueId)
        {
            try
            {
                // A blank or whitespace-only id is rejected before SubWay is queried at all.
                if (string.IsNullOrWhiteSpace(apiKeyUniqueId))
                {
                    return BadRequest("UniqueId is required.");
                }

                var exchange = await GetSWExchangeDTO(apiKeyUniqueId);
                if (exchange == null)
                {
                    return NotFound($"Could not find SWExchange with uniqueId " + apiKeyUniqueId);
                }
                // A DTO can exist without having been loaded, so the load endpoint must be called
                // first. Here that case is answered with 404.
                if (!exchange.Initialised)
                {
                    return NotFound($"SWExchange with uniqueId " + apiKeyUniqueId + " is not yet loaded. Please load the exchange first.");
                }

                // Even an initialised DTO may fail to resolve to an internal exchange. The
                // exception thrown here lands in the catch below, so the client sees only a 500
                // and the details go to the log.
                if (!_subWay.TryGetSWExchangeInternal(exchange, out var swExchange))
                {
                    throw new Exception("Cannot get swExchange");
                }

                // GetBalances is called synchronously on the internal exchange, and its result is
                // returned as is.
                return Ok(swExchange.GetBalances());
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(GetBalances));
                return StatusCode(500);
            }
        }

        /// <summary>
        /// Same sequence of checks and status codes as GetBalances, but it returns open positions.
        /// </summary>
        [HttpGet("{apiKeyUniqueId}/positions")]
        public async Task<ActionResult<List<SWPositionAPIDTO>>> GetPositions(string apiKeyUniqueId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(apiKeyUniqueId))
                {
                    return BadRequest("UniqueId is required.");
                }

                var exchange = await GetSWExchangeDTO(apiKeyUniqueId);
                if (exchange == null)
                {
                    return NotFound($"Could not find SWExchange with uniqueId " + apiKeyUniqueId);
                }
                if (!exchange.Initialised)
                {
                    return NotFound($"SWExchange with uniqueId " + apiKeyUniqueId + " is not yet loaded. Please load the exchange first.");
                }

                if (!_subWay.TryGetSWExchangeInternal(exchange, out var swExchange))
                {
                    throw new Exception("Cannot get swExchange");
                }

                // Cast checks each element against SWPositionAPIDTO and throws
                // InvalidCastException on the first one that does not match. ToList forces that
                // check inside the try, so such a failure becomes a 500 rather than an error
                // raised during serialisation.
                var positions = swExchange.GetPositions().Cast<SWPositionAPIDTO>().ToList();
                return Ok(positions);
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(GetPositions));
                return StatusCode(500);
            }
        }

        /// <summary>
        /// Returns orders. Its status codes differ from balances and positions: an uninitialised
        /// exchange gives 400, not 404, and an ArgumentException gives 400 with its message.
        /// </summary>
        [HttpGet("{apiKeyUniqueId}/orders")]
        public async Task<ActionResult<List<SWOrderAPIDTO>>> GetOrders(string apiKeyUniqueId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(apiKeyUniqueId))
                {
                    return BadRequest("UniqueId is required.");
                }

                var exchange = await GetSWExchangeDTO(apiKeyUniqueId);
                if (exchange == null)
                {
                    return NotFound($"Could not find SWExchange with uniqueId " + apiKeyUniqueId);
                }
                // This action and GetFills answer an unloaded exchange with BadRequest, while
                // every other keyed action answers it with NotFound.
                if (!exchange.Initialised)
                {
                    return BadRequest($"SWExchange with uniqueId " + apiKeyUniqueId + " is not yet loaded. Please load the exchange first.");
                }

                // InvalidOperationException does not derive from ArgumentException, so this
                // failure skips the first catch and ends as a 500 with the generic message.
                if (!_subWay.TryGetSWExchangeInternal(exchange, out var swExchange))
                {
                    throw new InvalidOperationException($"SWExchange with uniqueId {apiKeyUniqueId} is not loaded");
                }

                // Works like the positions cast: each element must be an SWOrderAPIDTO, otherwise
                // the InvalidCastException becomes a 500.
                var orders = swExchange.GetOrders().Cast<SWOrderAPIDTO>().ToList();
                return Ok(orders);
            }
            catch (ArgumentException ex)
            {
                // Catches ArgumentException and its subclasses, such as ArgumentNullException,
                // thrown anywhere in the try. The exception message goes back to the client and
                // nothing is logged.
                return BadRequest(ex.Message);
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(GetOrders));
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        /// <summary>
        /// Mirrors GetOrders, with the same checks, the same 400 and 500 mapping and the same
        /// exception handling, but it returns fills.
        /// </summary>
        [HttpGet("{apiKeyUniqueId}/fills")]
        public async Task<ActionResult<List<SWFillAPIDTO>>> GetFills(string apiKeyUniqueId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(apiKeyUniqueId))
                {
                    return BadRequest("UniqueId is required.");
                }

                var exchange = await GetSWExchangeDTO(apiKeyUniqueId);
                if (exchange == null)
                {
                    return NotFound($"Could not find SWExchange with uniqueId " + apiKeyUniqueId);
                }
                if (!exchange.Initialised)
                {
                    return BadRequest($"SWExchange with uniqueId " + apiKeyUniqueId + " is not yet loaded. Please load the exchange first.");
                }

                if (!_subWay.TryGetSWExchangeInternal(exchange, out var swExchange))
                {
                    throw new InvalidOperationException($"SWExchange with uniqueId {apiKeyUniqueId} is not loaded");
                }

                // Each fill must be castable to SWFillAPIDTO. An element of another type throws,
                // and the client gets a 500.
                var fills = swExchange.GetFills().Cast<SWFillAPIDTO>().ToList();
                return Ok(fills);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(GetFills));
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        /// <summary>
        /// Lists the account-to-account transfers the exchange supports. Unlike the four read
        /// actions above, there is no blank-id check, so a blank id goes straight to the lookup and
        /// ends in 404 unless some DTO has that UniqueId.
        /// </summary>
        [HttpGet("{apiKeyUniqueId}/account-transfers")]
        public async Task<ActionResult<List<SupportedAccountTransfer>>> GetSupportedAccountTransfers(string apiKeyUniqueId)
        {
            try
            {
                // Inline copy of the GetSWExchangeDTO lookup, with the same ordinal match and the
                // same rule that the first entry wins.
                var exchanges = await _subWay.GetSWExchangeDTOs();
                var exchange = exchanges
                    .Where(x => x.UniqueId == apiKeyUniqueId)
                    .FirstOrDefault();

                if (exchange == null)
                {
                    return NotFound($"Could not find SWExchange with uniqueId " + apiKeyUniqueId);
                }
                if (!exchange.Initialised)
                {
                    return NotFound($"SWExchange with uniqueId " + apiKeyUniqueId + " is not yet loaded. Please load the exchange first.");
                }

                if (!_subWay.TryGetSWExchangeInternal(exchange, out var swExchange))
                {
                    throw new Exception("Cannot get swExchange");
                }

                // This call is asynchronous on the internal exchange. The result is copied into a
                // List before it is returned.
                var accountExchanges = await swExchange.GetSupportedAccountTransfers();
                return Ok(accountExchanges.ToList());
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(GetSupportedAccountTransfers));
                return StatusCode(500);
            }

        }

        /// <summary>
        /// Same flow as GetSupportedAccountTransfers, including the missing blank-id check and
        /// NotFound for an unloaded exchange. It returns the supported internal transfers instead.
        /// </summary>
        [HttpGet("{apiKeyUniqueId}/internal-transfers")]
        public async Task<ActionResult<List<SupportedInternalTransfer>>> GetSupportedInternalTransfers(string apiKeyUniqueId)
        {
            try
            {
                var exchanges = await _subWay.GetSWExchangeDTOs();
                var exchange = exchanges
                    .Where(x => x.UniqueId == apiKeyUniqueId)
                    .FirstOrDefault();

                if (exchange == null)
                {
                    return NotFound($"Could not find SWExchange with uniqueId " + apiKeyUniqueId);
                }
                if (!exchange.Initialised)
                {
                    return NotFound($"SWExchange with uniqueId " + apiKeyUniqueId + " is not yet loaded. Please load the exchange first.");
                }

                if (!_subWay.TryGetSWExchangeInternal(exchange, out var swExchange))
                {
                    throw new Exception("Cannot get swExchange");
                }

                // The awaited sequence is copied into a List, so the response body holds a
                // finished result and not a deferred enumeration.
                var internalTransfers = await swExchange.GetSupportedInternalTransfers();
                return Ok(internalTransfers.ToList());
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(GetSupportedInternalTransfers));
                return StatusCode(500);
            }
        }

        /// <summary>
        /// Moves funds between accounts of one exchange. The transfer description comes from the
        /// JSON body and is passed on unchanged, with no checks done here.
        /// </summary>
        [HttpPost("{apiKeyUniqueId}/account-transfer")]
        public async Task<ActionResult<SWTransferFeedback>> AccountTransfer(string apiKeyUniqueId, [FromBody] SWAccountTransfer transfer)
        {
            try
            {
                var exchanges = await _subWay.GetSWExchangeDTOs();
                var exchange = exchanges
                    .Where(x => x.UniqueId == apiKeyUniqueId)
                    .FirstOrDefault();

                if (exchange == null)
                {
                    return NotFound($"Could not find SWExchange with uniqueId " + apiKeyUniqueId);
                }
                if (!exchange.Initialised)
                {
                    return NotFound($"SWExchange with uniqueId " + apiKeyUniqueId + " is not yet loaded. Please load the exchange first.");
                }

                if (!_subWay.TryGetSWExchangeInternal(exchange, out var swExchange))
                {
                    throw new Exception("Cannot get swExchange");
                }

                // The result of AccountTransfer is handed directly to Ok. The method is called
                // inside the try, so an exception it throws is logged and returned as a 500.
                return Ok(swExchange.AccountTransfer(transfer));
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(AccountTransfer));
                return StatusCode(500);
            }
        }

        /// <summary>
        /// Runs an internal transfer described by the JSON body. The lookup, Initialised check and
        /// resolution steps match AccountTransfer.
        /// </summary>
        [HttpPost("{apiKeyUniqueId}/internal-transfer")]
        public async Task<ActionResult<SWTransferFeedback>> InternalTransfer(string apiKeyUniqueId, [FromBody] SWInternalTransfer transfer)
        {
            try
            {
                var exchanges = await _subWay.GetSWExchangeDTOs();
                var exchange = exchanges
                    .Where(x => x.UniqueId == apiKeyUniqueId)
                    .FirstOrDefault();

                if (exchange == null)
                {
                    return NotFound($"Could not find SWExchange with uniqueId " + apiKeyUniqueId);
                }
                if (!exchange.Initialised)
                {
                    return NotFound($"SWExchange with uniqueId " + apiKeyUniqueId + " is not yet loaded. Please load the exchange first.");
                }

                if (!_subWay.TryGetSWExchangeInternal(exchange, out var swExchange))
                {
                    throw new Exception("Cannot get swExchange");
                }

                // InternalTransfer is awaited before being wrapped in Ok, so the client receives
                // the finished feedback object.
                return Ok(await swExchange.InternalTransfer(transfer));
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(InternalTransfer));
                return StatusCode(500);
            }
        }

        /// <summary>
        /// Sets the leverage for one instrument, identified by request.SymbolSW, at account level.
        /// Only two fields of the body are used, and they are forwarded without range checks.
        /// </summary>
        [HttpPost("{apiKeyUniqueId}/instrument-leverage")]
        public async Task<ActionResult<SWMarginAndLeverageFeedback>> AdjustAccountInstrumentLeverage(string apiKeyUniqueId, [FromBody] AdjustAccountInstrumentLeverageRequest request)
        {
            try
            {
                var exchanges = await _subWay.GetSWExchangeDTOs();
                var exchange = exchanges
                    .Where(x => x.UniqueId == apiKeyUniqueId)
                    .FirstOrDefault();

                if (exchange == null)
                {
                    return NotFound($"Could not find SWExchange with uniqueId " + apiKeyUniqueId);
                }
                if (!exchange.Initialised)
                {
                    return NotFound($"SWExchange with uniqueId " + apiKeyUniqueId + " is not yet loaded. Please load the exchange first.");
                }

                if (!_subWay.TryGetSWExchangeInternal(exchange, out var swExchange))
                {
                    throw new Exception("Cannot get swExchange");
                }

                // Any check or clamping of Leverage happens inside the internal exchange. The
                // feedback it returns is sent back with 200 whatever it reports, because only
                // exceptions lead to 500.
                var response = await swExchange.AdjustAccountInstrumentLeverage(request.SymbolSW, request.Leverage);
                return Ok(response);
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(AdjustAccountInstrumentLeverage));
                return StatusCode(500);
            }
        }

        /// <summary>
        /// Changes the margin mode for one instrument at account level. It follows the same lookup
        /// and check sequence as the leverage action.
        /// </summary>
        [HttpPost("{apiKeyUniqueId}/instrument-margin-mode")]
        public async Task<ActionResult<SWMarginAndLeverageFeedback>> AdjustAccountInstrumentMarginMode(string apiKeyUniqueId, [FromBody] AdjustAccountInstrumentMarginModeRequest request)
        {
            try
            {
                var exchanges = await _subWay.GetSWExchangeDTOs();
                var exchange = exchanges
                    .Where(x => x.UniqueId == apiKeyUniqueId)
                    .FirstOrDefault();

                if (exchange == null)
                {
                    return NotFound($"Could not find SWExchange with uniqueId " + apiKeyUniqueId);
                }
                if (!exchange.Initialised)
                {
                    return NotFound($"SWExchange with uniqueId " + apiKeyUniqueId + " is not yet loaded. Please load the exchange first.");
                }

                if (!_subWay.TryGetSWExchangeInternal(exchange, out var swExchange))
                {
                    throw new Exception("Cannot get swExchange");
                }

                // Only SymbolSW and NewMarginMode are read from the body. The feedback object is
                // returned as is with 200.
                var response = await swExchange.AdjustAccountInstrumentMarginMode(request.SymbolSW, request.NewMarginMode);
                return Ok(response);
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(AdjustAccountInstrumentMarginMode));
                return StatusCode(500);
            }
        }

        /// <summary>
        /// Sets the leverage of one existing position, addressed by request.PositionId rather than
        /// by symbol.
        /// </summary>
        [HttpPost("{apiKeyUniqueId}/position-leverage")]
        public async Task<ActionResult<SWMarginAndLeverageFeedback>> AdjustPositionLeverage(string apiKeyUniqueId, [FromBody] AdjustPositionLeverageRequest request)
        {
            try
            {
                var exchanges = await _subWay.GetSWExchangeDTOs();
                var exchange = exchanges
                    .Where(x => x.UniqueId == apiKeyUniqueId)
                    .FirstOrDefault();

                if (exchange == null)
                {
                    return NotFound($"Could not find SWExchange with uniqueId " + apiKeyUniqueId);
                }
                if (!exchange.Initialised)
                {
                    return NotFound($"SWExchange with uniqueId " + apiKeyUniqueId + " is not yet loaded. Please load the exchange first.");
                }

                if (!_subWay.TryGetSWExchangeInternal(exchange, out var swExchange))
                {
                    throw new Exception("Cannot get swExchange");
                }

                // An unknown PositionId is left for the internal exchange to handle. This action
                // only maps a thrown exception to 500.
                var response = await swExchange.AdjustPositionLeverage(request.PositionId, request.Leverage);
                return Ok(response);
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(AdjustPositionLeverage));
                return StatusCode(500);
            }
        }

        /// <summary>
        /// Changes the margin mode of one existing position, selected by PositionId, and uses the
        /// same sequence of checks as the other adjustment actions.
        /// </summary>
        [HttpPost("{apiKeyUniqueId}/position-margin-mode")]
        public async Task<ActionResult<SWMarginAndLeverageFeedback>> AdjustPositionMarginMode(string apiKeyUniqueId, [FromBody] AdjustPositionMarginModeRequest request)
        {
            try
            {
                var exchanges = await _subWay.GetSWExchangeDTOs();
                var exchange = exchanges
                    .Where(x => x.UniqueId == apiKeyUniqueId)
                    .FirstOrDefault();

                if (exchange == null)
                {
                    return NotFound($"Could not find SWExchange with uniqueId " + apiKeyUniqueId);
                }
                if (!exchange.Initialised)
                {
                    return NotFound($"SWExchange with uniqueId " + apiKeyUniqueId + " is not yet loaded. Please load the exchange first.");
                }

                if (!_subWay.TryGetSWExchangeInternal(exchange, out var swExchange))
                {
                    throw new Exception("Cannot get swExchange");
                }

                // PositionId and NewMarginMode are passed through unchanged, and the feedback
                // object is returned with 200.
                var response = await swExchange.AdjustPositionMarginMode(request.PositionId, request.NewMarginMode);
                return Ok(response);
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(AdjustPositionMarginMode));
                return StatusCode(500);
            }
        }

        /// <summary>
        /// Switches position mode, for example to hedge mode as the route name suggests, and
        /// returns feedback of type SWPositionModeFeedback rather than the margin feedback type.
        /// </summary>
        [HttpPost("{apiKeyUniqueId}/position-hedge-mode")]
        public async Task<ActionResult<SWPositionModeFeedback>> ChangePositionMode(string apiKeyUniqueId, [FromBody] ChangePositionModeRequest request)
        {
            try
            {
                var exchanges = await _subWay.GetSWExchangeDTOs();
                var exchange = exchanges
                    .Where(x => x.UniqueId == apiKeyUniqueId)
                    .FirstOrDefault();

                if (exchange == null)
                {
                    return NotFound($"Could not find SWExchange with uniqueId " + apiKeyUniqueId);
                }
                if (!exchange.Initialised)
                {
                    return NotFound($"SWExchange with uniqueId " + apiKeyUniqueId + " is not yet loaded. Please load the exchange first.");
                }

                if (!_subWay.TryGetSWExchangeInternal(exchange, out var swExchange))
                {
                    throw new Exception("Cannot get swExchange");
                }

                // Three body fields go through: the symbol, the new mode and
                // ExchangeInstrumentKindWide. How that last flag affects the change is decided
                // inside the internal exchange.
                var response = await swExchange.ChangePositionMode(request.SymbolSW, request.NewPositionMode, request.ExchangeInstrumentKindWide);
                return Ok(response);
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(ChangePositionMode));
                return StatusCode(500);
            }
        }

        /// <summary>
        /// Moves margin into or out of one position, selected by PositionId. Amount is forwarded
        /// without checks, so any sign or range rule lives in the internal exchange.
        /// </summary>
        [HttpPost("{apiKeyUniqueId}/position-margin-transfer")]
        public async Task<ActionResult<SWMarginAndLeverageFeedback>> TransferPositionMargin(string apiKeyUniqueId, [FromBody] TransferPositionMarginRequest request)
        {
            try
            {
                var exchanges = await _subWay.GetSWExchangeDTOs();
                var exchange = exchanges
                    .Where(x => x.UniqueId == apiKeyUniqueId)
                    .FirstOrDefault();

                if (exchange == null)
                {
                    return NotFound($"Could not find SWExchange with uniqueId " + apiKeyUniqueId);
                }
                if (!exchange.Initialised)
                {
                    return NotFound($"SWExchange with uniqueId " + apiKeyUniqueId + " is not yet loaded. Please load the exchange first.");
                }

                if (!_subWay.TryGetSWExchangeInternal(exchange, out var swExchange))
                {
                    throw new Exception("Cannot get swExchange");
                }

                var response = await swExchange.TransferPositionMargin(request.PositionId, request.Amount);
                return Ok(response);
            }
            catch (Exception e)
            {
                // Like every other action here, the exception is logged under the action's name
                // and the client receives a bare 500 with no body.
                await _logger.Error(e, nameof(TransferPositionMargin));
                return StatusCode(500);
            }
        }

        #endregion

    }
}
