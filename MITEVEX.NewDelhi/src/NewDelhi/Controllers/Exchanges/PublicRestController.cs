/*
 * Serves read-only exchange data over HTTP under the "api/public" prefix. Each action that takes
 * an exchangeId first scans _subWay.GetBobDTOs() for the first entry whose Id matches and returns
 * 404 with a message when there is none. It then awaits _subWay.GetBob with that entry's
 * ExchangeName, ExchangeSite and true, and queries the object it gets back. The candle-interval,
 * candle-history and funding-rate actions also require bob.TryGetSWInstrument to succeed for the
 * symbol, or they return 404. Every action catches any exception, awaits _logger.Error with the
 * action's name, and returns a bare 500 with no body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.NewDelhi.Controllers.Exchanges
{
    /// <summary>
    /// Action templates are relative to this prefix, so GetSWInstruments for exchange 3 is reached
    /// at api/public/3/instruments.
    /// </summary>
    [Route("api/public")]
    [ApiController]
    public class PublicRestController : ControllerBase
    {
        /// <summary>
        /// Used only inside the catch blocks; Error is awaited there, so the log call finishes
        /// before the 500 result is returned.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Shared by all actions: it supplies both the DTO list used to map exchangeId to a name
        /// and site, and the per-exchange object that answers each query.
        /// </summary>
        private readonly SubWay _subWay;

        /// <summary>
        /// Both dependencies are stored as given, with no checks, and are read by every request
        /// this instance handles.
        /// </summary>
        public PublicRestController(ILogger logger, SubWay subWay)
        {
            _logger = logger;
            _subWay = subWay;
        }

        #region GET, IEnumerable

        /// <response code="200">Success - Returns resource(s)</response>
        /// <response code="500">A server side error occurred</response>
        [HttpGet("exchanges")]
        public async Task<ActionResult<List<BobDTO>>> GetBobs()
        {
            // Any exception, including one thrown by GetBobDTOs itself, ends in the catch below
            // and becomes a 500.
            try
            {
                // The list is not filtered here, so an empty list still produces 200 with an empty
                // array.
                var swBobDtoList = _subWay.GetBobDTOs();

                return Ok(swBobDtoList);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, "GetBobs");
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
        }

        /// <response code="200">Success - Returns resource(s)</response>
        /// <response code="500">A server side error occurred</response>
        [HttpPost("{exchangeId}")]
        public async Task<ActionResult<BobDTO>> GetBob(int exchangeId)
        {
            try
            {
                // FirstOrDefault means that if two entries share an Id, the first one in list
                // order wins; the same lookup is repeated in every action below.
                var bobDto = _subWay.GetBobDTOs().Where(x => x.Id == exchangeId).FirstOrDefault();
                if (bobDto == null)
                    return NotFound($"Could not find Bob with id {exchangeId}");

                // The returned object is not used here; the call is made only for what it does
                // inside _subWay, and the DTO list is read again afterwards.
                var bob = await _subWay.GetBob(bobDto.ExchangeName, bobDto.ExchangeSite, true);

                // Re-reading after GetBob makes the response show the entry as it stands after
                // that call; if it is gone by then, bobDto is null and goes to Ok instead of
                // NotFound.
                bobDto = _subWay.GetBobDTOs().Where(x => x.Id == exchangeId).FirstOrDefault();

                return Ok(bobDto);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, "GetBob");
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Consulta obtem todos os instrumentos SW renderizados pelo Bob
        /// </summary>
        /// <response code="200">Success - Returns resource(s)</response>
        /// <response code="500">A server side error occurred</response>
        [HttpGet("{exchangeId}/instruments")]
        public async Task<ActionResult<List<SWInstrumentDTO>>> GetSWInstruments(int exchangeId)
        {
            try
            {
                var bobDto = _subWay.GetBobDTOs().Where(x => x.Id == exchangeId).FirstOrDefault();
                if (bobDto == null)
                    return NotFound($"Could not find Bob with id {exchangeId}");

                // The boolean passed as true is the same in every action in this controller.
                var bob = await _subWay.GetBob(bobDto.ExchangeName, bobDto.ExchangeSite, true);

                // ToList enumerates the sequence inside the try, so an error raised while
                // enumerating is logged and turned into a 500 rather than surfacing during
                // response writing.
                var instruments = bob.GetSWInstruments().ToList();

                return Ok(instruments);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, "GetSWInstruments");
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Consulta obtem todas as moedas do bob
        /// </summary>
        /// <response code="200">Success - Returns resource(s)</response>
        /// <response code="500">A server side error occurred</response>
        [HttpGet("{exchangeId}/currencies")]
        public async Task<ActionResult<List<SWCurrencyDTO>>> GetSWCurrencies(int exchangeId)
        {
            try
            {
                var bobDto = _subWay.GetBobDTOs().Where(x => x.Id == exchangeId).FirstOrDefault();
                if (bobDto == null)
                    return NotFound($"Could not find Bob with id {exchangeId}");

                var bob = await _subWay.GetBob(bobDto.ExchangeName, bobDto.ExchangeSite, true);

                // Unlike the instruments action, this result is not materialised here; if it is a
                // lazy sequence, it is enumerated during serialization, after this try block has
                // exited.
                var supportedCurrencies = bob.GetSWCurrencies();

                return Ok(supportedCurrencies);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, "GetSWCurrencies");
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Consulta obtem todos os preços em USD p/ conversão do volume de cada instrumento
        /// </summary>
        /// <response code="200">Success - Returns resource(s)</response>
        /// <response code="500">A server side error occurred</response>
        [HttpGet("{exchangeId}/currency-converter-price")]
        public async Task<ActionResult<List<CurrencyConverterPriceDTO>>> TryGetAllCurrencyConverterPricesForVolumeMapping(int exchangeId)
        {
            try
            {
                var bobDto = _subWay.GetBobDTOs().Where(x => x.Id == exchangeId).FirstOrDefault();
                if (bobDto == null)
                    return NotFound($"Could not find Bob with id {exchangeId}");

                var bob = await _subWay.GetBob(bobDto.ExchangeName, bobDto.ExchangeSite, true);

                // The awaited result goes to Ok unchanged; whatever the "Try" in the name yields
                // on failure is what the client sees.
                var allCurrencyConverterPricesForVolumeMapping = await bob.TryGetAllCurrencyConverterPricesForVolumeMapping();

                return Ok(allCurrencyConverterPricesForVolumeMapping);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, "TryGetAllCurrencyConverterPricesForVolumeMapping");
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Consulta preço de um instrumento em USD p/ conversão de volume
        /// </summary>
        /// <response code="200">Success - Returns resource(s)</response>
        /// <response code="500">A server side error occurred</response>
        [HttpGet("{exchangeId}/currency-converter-price/{symbolsw}")]
        public async Task<ActionResult<CurrencyConverterPriceDTO>> GetCurrencyConverterPrice(int exchangeId, string symbolsw)
        {
            try
            {
                var bobDto = _subWay.GetBobDTOs().Where(x => x.Id == exchangeId).FirstOrDefault();
                if (bobDto == null)
                    return NotFound($"Could not find Bob with id {exchangeId}");

                var bob = await _subWay.GetBob(bobDto.ExchangeName, bobDto.ExchangeSite, true);

                // No TryGetSWInstrument check comes first, so what happens with an unknown symbol
                // depends on GetCurrencyConverterPrice; the caller may still get 200.
                var currencyConverterPriceDTO = await bob.GetCurrencyConverterPrice(symbolsw);

                return Ok(currencyConverterPriceDTO);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, "GetCurrencyConverterPrice");
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Consulta todos os intervalos possíveis para um símbolo
        /// </summary>
        /// <response code="200">Success - Returns resource(s)</response>
        /// <response code="500">A server side error occurred</response>
        [HttpGet("{exchangeId}/supported-candle-intervals/{symbolsw}")]
        public async Task<ActionResult<List<Interval>>> GetSupportedCandleIntervals(int exchangeId, string symbolsw)
        {
            try
            {
                var bobDto = _subWay.GetBobDTOs().Where(x => x.Id == exchangeId).FirstOrDefault();
                if (bobDto == null)
                    return NotFound($"Could not find Bob with id {exchangeId}");

                var bob = await _subWay.GetBob(bobDto.ExchangeName, bobDto.ExchangeSite, true);

                // The lookup both validates the symbol and resolves it to the instrument object
                // that is passed on below.
                if (!bob.TryGetSWInstrument(symbolsw, out var swi))
                    return NotFound($"Could not find instrument {symbolsw} on exchange with Id {exchangeId}");

                // Takes the resolved instrument, not the raw symbol string, so the 404 check above
                // is what guarantees swi is set.
                var supportedCandleIntervals = bob.GetSupportedCandleIntervals(swi);

                return Ok(supportedCandleIntervals);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, "GetSupportedCandleIntervals");
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Consulta obtem todos os candles históricos de acordo com os parametros informados
        /// </summary>
        /// <response code="200">Success - Returns resource(s)</response>
        /// <response code="500">A server side error occurred</response>
        [HttpGet("{exchangeId}/market-candle-history/{symbolsw}")]
        public async Task<ActionResult<List<MarketCandleDTO>>> GetMarketCandleHistory(int exchangeId, string symbolsw, Interval interval, DateTime startDateTimeUtc, DateTime endDateTimeUtc)
        {
            try
            {
                var bobDto = _subWay.GetBobDTOs().Where(x => x.Id == exchangeId).FirstOrDefault();
                if (bobDto == null)
                    return NotFound($"Could not find Bob with id {exchangeId}");

                var bob = await _subWay.GetBob(bobDto.ExchangeName, bobDto.ExchangeSite, true);

                // Here swi is not used afterwards; the check serves only as a gate, and the raw
                // symbolsw is what reaches GetMarketCandleHistory.
                if (!bob.TryGetSWInstrument(symbolsw, out var swi))
                    return NotFound($"Could not find instrument {symbolsw} on exchange with Id {exchangeId}");

                // interval and both dates are not in the route template, so they bind from the
                // query string; an omitted date binds as DateTime's default, and no ordering of
                // start before end is checked here.
                var marketCandleHistory = await bob.GetMarketCandleHistory(symbolsw, interval, startDateTimeUtc, endDateTimeUtc);

                return Ok(marketCandleHistory);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, "GetMarketCandleHistory");
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Consulta obtem histórico de taxas de financiamento de um instrumento
        /// </summary>
        /// <response code="200">Success - Returns resource(s)</response>
        /// <response code="500">A server side error occurred</response>
        [HttpGet("{exchangeId}/historical-funding-rates/{symbolsw}")]
        public async Task<ActionResult<List<SWHistoricalFundingRateDTO>>> GetHistoricalFundingRates(int exchangeId, string symbolsw, DateTime startDateTimeUtc, DateTime endDateTimeUtc)
        {
            try
            {
                var bobDto = _subWay.GetBobDTOs().Where(x => x.Id == exchangeId).FirstOrDefault();
                if (bobDto == null)
                    return NotFound($"Could not find Bob with id {exchangeId}");

                var bob = await _subWay.GetBob(bobDto.ExchangeName, bobDto.ExchangeSite, true);

                // Same gate as in the candle-history action: an unknown symbol gives 404 before
                // any rate query is made.
                if (!bob.TryGetSWInstrument(symbolsw, out var swi))
                    return NotFound($"Could not find instrument {symbolsw} on exchange with Id {exchangeId}");

                // The start and end dates come from the query string and are passed through
                // without checks, as in the candle-history action.
                var historicalFundingRates = await bob.GetHistoricalFundingRates(symbolsw, startDateTimeUtc, endDateTimeUtc);

                return Ok(historicalFundingRates);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, "GetHistoricalFundingRates");
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
        }

        #endregion

        #region GET, single record

        /// <summary>
        /// Consulta obtem informações sobre um Bob
        /// </summary>
        /// <response code="200">Success - Returns resource(s)</response>
        /// <response code="500">A server side error occurred</response>
        [HttpGet("{exchangeId}/info")]
        public async Task<ActionResult<BobInfoDTO>> GetBobInfo(int exchangeId)
        {
            try
            {
                var bobDto = _subWay.GetBobDTOs().Where(x => x.Id == exchangeId).FirstOrDefault();
                if (bobDto == null)
                    return NotFound($"Could not find Bob with id {exchangeId}");

                var bob = await _subWay.GetBob(bobDto.ExchangeName, bobDto.ExchangeSite, true);

                // GetBobInfo is called synchronously on the resolved object, and its result is
                // returned as-is.
                var bobInfo = bob.GetBobInfo();

                return Ok(bobInfo);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, "GetBobInfo");
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
        }

        #endregion
    }
}
