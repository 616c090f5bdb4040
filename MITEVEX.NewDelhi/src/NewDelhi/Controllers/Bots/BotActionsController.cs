/*
 * Exposes HTTP actions that find an existing session bot by GUID through the shared BotFather and
 * drive it through its lifecycle. The state checks set the order: start-monitoring works only on a
 * bot whose state is AssetsNotAssigned, start works only on one that is Monitoring, while stop and
 * edit have no state check. Every action maps errors the same way: an unknown GUID gives 404, a
 * wrong state gives 409, an ArgumentException gives 400 with its message, and any other exception
 * is logged and gives a generic 500.
 */
using Microsoft.AspNetCore.Mvc;
using MITEVEX.Engine.Algos.Bots;
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.DTO.Algo.Bots.Spreader;
using MITEVEX.Models.EngineModels.Algos;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Bots;

namespace MITEVEX.NewDelhi.Controllers.Bots
{
    /// <summary>
    /// BotCreationController uses the same "api/bots/" prefix, so routes added here must not
    /// collide with its "create/spreader" path.
    /// </summary>
    [Route("api/bots/")]
    [ApiController]
    public class BotActionsController : ControllerBase
    {
        private readonly ILogger _logger;
        private readonly BotFather _botFather;

        public BotActionsController(ILogger logger, BotFather botFather)
        {
            _logger = logger;
            _botFather = botFather;
        }

        [HttpPost("{guid}/start-monitoring")]
        public async Task<ActionResult<bool>> StartMonitoring(Guid guid)
        {
            try
            {
                // An unknown GUID returns 404 before any state is read.
                if (!_botFather.TryGetSessionBot(guid, out IBot? bot))
                    return NotFound($"Could not find Bot with GUID: {guid}");

                // Any state other than AssetsNotAssigned is refused with 409, including a bot that
                // is already Monitoring.
                if (bot.GetBotInfo().State != BotState.AssetsNotAssigned)
                    return Conflict("Bot not ready: likely already started.");

                bool started = await bot.StartMonitoringOnly();

                // The bool from the bot is returned with status 200 even when it is false, so
                // callers must check the body.
                return Ok(started);
            }
            catch (ArgumentException ex)
            {
                // The exception message goes back to the client as a 400 response.
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                // The error is logged under the action's name, and the client gets a fixed message
                // with no exception details.
                await _logger.Error(ex, nameof(StartMonitoring));
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpPost("{guid}/start")]
        public async Task<ActionResult<bool>> Start(Guid guid)
        {
            try
            {
                if (!_botFather.TryGetSessionBot(guid, out IBot? bot))
                    return NotFound($"Could not find Bot with GUID: {guid}");

                // A new bot is still AssetsNotAssigned and gets 409 here, so start-monitoring has
                // to succeed before this call.
                if (bot.GetBotInfo().State != BotState.Monitoring)
                    return Conflict("Can only start a bot that is already monitoring.");

                bool started = await bot.StartRunning();

                return Ok(started);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, nameof(Start));
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpPost("{guid}/stop")]
        public async Task<ActionResult<bool>> Stop(Guid guid)
        {
            try
            {
                if (!_botFather.TryGetSessionBot(guid, out IBot? bot))
                    return NotFound($"Could not find Bot with GUID: {guid}");

                // There is no state check, so stop is sent in any state with the UserRequest
                // reason.
                bool stopped = await bot.Stop(reason: BotStopReason.UserRequest);

                return Ok(stopped);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, nameof(Stop));
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpPost("edit")]
        public async Task<ActionResult<List<ValidationFeedback>>> Edit([FromBody] EditSpreaderBotParametersDTO editParams)
        {
            try
            {
                // The Parameters check comes before the GUID lookup, so a request with no
                // parameters gets 400 even when the GUID is unknown.
                if (editParams.Parameters == null)
                    return BadRequest("Bot parameters are required.");

                if (!_botFather.TryGetSessionBot(editParams.Guid, out IBot? bot))
                    return NotFound($"Could not find Bot with GUID: {editParams.Guid}");

                // The feedback list is returned with status 200 whatever it contains, so rejected
                // edits show up only in its entries.
                List<ValidationFeedback> feedback = await bot.TryEditParams(editParams.Parameters);

                return Ok(feedback);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, nameof(Edit));
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }
    }
}
