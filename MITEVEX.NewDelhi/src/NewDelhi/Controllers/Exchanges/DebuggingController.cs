/*
 * Exposes two debugging HTTP endpoints: a POST that runs the full diagnostic and a GET that
 * returns round-trip stats from the time oracle's constituents. Both catch any exception, log it
 * with the action name, and answer with a bare 500, so the client gets no error detail. The three
 * services arrive through the constructor and are held in readonly fields.
 */
using Microsoft.AspNetCore.Mvc;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Public;
using System.Threading.Tasks;
using MITEVEX.Models.Interfaces;
using MITEVEX.Engine.PC;
using MITEVEX.Models.DTO.System;
using MITEVEX.Engine.Time;

namespace MITEVEX.NewDelhi.Controllers.Exchanges
{
    /// <summary>
    /// Combined with the action templates, the endpoints resolve to api/debug/diagnostic and
    /// api/debug/latencies.
    /// </summary>
    [Route("api")]
    [ApiController]
    public class DebuggingController : ControllerBase
    {
        private readonly ILogger _logger;
        private readonly DiagnosticTool _diagnosticTool;
        private readonly TimeHelper _timeHelper;
        public DebuggingController(DiagnosticTool diagnosticTool, ILogger logger, TimeHelper timeHelper)
        {
            _logger = logger;
            _diagnosticTool = diagnosticTool;
            _timeHelper = timeHelper;
        }

        /// <summary>
        /// Responds only after the whole diagnostic finishes: 200 with an empty body on success,
        /// 500 if any step throws.
        /// </summary>
        [HttpPost("debug/diagnostic")]
        public async Task<ActionResult<BobDTO>> RunDiagnosticTest()
        {
            try
            {
                await _diagnosticTool.RunFullDiagnostic();
                return Ok();
            }
            catch (Exception e)
            {
                // The log call is awaited before the 500 is returned, so the error is written
                // before the response goes out.
                await _logger.Error(e, "RunDiagnosticTest");
                return StatusCode(500);
            }
        }

        [HttpGet("debug/latencies")]
        public async Task<ActionResult<List<RttStats>>> GetExchangeLatencies()
        {
            try
            {
                // Yields one RttStats per constituent, in constituent order; an empty constituent
                // list gives an empty array.
                var data = await _timeHelper.GetSWOracleTime();
                return Ok(data.Constituents.Select(t => t.RttStats).ToList());
            }
            catch (Exception e)
            {
                await _logger.Error(e, "GetExchangeLatencies");
                return StatusCode(500);
            }
        }
    }
}
