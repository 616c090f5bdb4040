/*
 * Serves a status snapshot over HTTP GET at api/status, taking it from the injected
 * NewDelhiStatusSource on each request and turning any failure into a logged 500 response.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using MITEVEX.Engine.NewDelhi;
using MITEVEX.Models;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.NewDelhi.Controllers
{
    [ApiController]
    [Route("api/status")]
    public sealed class StatusController : ControllerBase
    {
        private NewDelhiStatusSource _source;
        private ILogger _logger;

        public StatusController(NewDelhiStatusSource source, ILogger logger)
        {
            _source = source;
            _logger = logger;
        }

        /// <summary>
        /// Caching is switched off so every poll reaches this action and gets a freshly captured
        /// snapshot, not a stored copy.
        /// </summary>
        [HttpGet]
        [ResponseCache(Location = ResponseCacheLocation.None, NoStore = true)]
        public async Task<ActionResult<NewDelhiStatusSnapshot>> Get()
        {
            try
            {
                return Ok(_source.Capture());
            }
            catch (Exception e)
            {
                await _logger.Error(e, "Get");
                return StatusCode(500);
            }
        }
    }
}
