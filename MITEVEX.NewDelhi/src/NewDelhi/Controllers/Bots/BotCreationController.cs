/*
 * Creates a spreader bot in two steps. First BotFather instantiates an empty Spreader bot. Then
 * that bot's Create is called with the posted parameters, the ControllerHttpRequest source and
 * registerAsSessionBot set to true. Errors map as in the other bot actions: ArgumentException
 * gives 400, and any other exception is logged and gives 500.
 */
using Microsoft.AspNetCore.Mvc;
using MITEVEX.Engine.Algos.Bots;
using MITEVEX.Models.DTO.Algo.Bots;
using MITEVEX.Models.DTO.Algo.Bots.Spreader;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.WebService.Models;

namespace MITEVEX.NewDelhi.Controllers.Bots
{
    [Route("api/bots/")]
    [ApiController]
    public class BotCreationController : ControllerBase
    {
        private readonly ILogger _logger;
        private readonly BotFather _botFather;

        public BotCreationController(ILogger logger, BotFather botFather)
        {
            _logger = logger;
            _botFather = botFather;
        }

        [HttpPost("create/spreader")]
        public async Task<ActionResult<BotCreationFeedback>> Create([FromBody] SpreaderBotParametersDTO sbp)
        {
            // This check runs outside the try block, so a missing body is rejected before any bot
            // is instantiated.
            if (sbp == null)
                return BadRequest("Bot parameters are required.");

            try
            {
                (IBot? createdBot, _) = await _botFather.InstantiateBot(BotName.Spreader, null);

                // A null instance is reported as 400, not 500, and Create is never called.
                if (createdBot == null)
                    return BadRequest($"Could not instantiate bot type {BotName.Spreader}");

                // The feedback type is nullable, and a null result is still returned with status
                // 200.
                BotCreationFeedback? feedback = await createdBot.Create(
                    sbp,
                    creationSource: OrderCreationSource.ControllerHttpRequest,
                    registerAsSessionBot: true);

                return Ok(feedback);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, nameof(Create));
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }
    }
}
