/*
 * Serves HTTP POST requests that start execution algos, with one route per algo kind under
 * api/algos/create/. Each action rejects a null body with 400, then passes its bound parameters
 * and a fixed ExecutionAlgoName to InstantiateAndCreateAlgo. That helper asks ExecutionAlgoHelper
 * for a session algo keyed by the caller's ApiKeyDTO.UniqueId and, if one is produced, calls its
 * Create with the same parameters. Any ArgumentException raised along that path becomes a 400
 * carrying its message. Any other exception is logged and answered with a generic 500.
 */
using MITEVEX.Engine.Algos.Execution;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using Microsoft.AspNetCore.Mvc;
using MITEVEX.Engine.Services;
using MITEVEX.WebService.Models;
using MITEVEX.Engine.Exchanges;
using System.Text.Json;
using System.Text.Json.Serialization;
using MITEVEX.Models.Interfaces.Algos.Execution;

namespace MITEVEX.NewDelhi.Controllers.Algos
{
    /// <summary>
    /// Every action binds its own parameter type from the body and hands it to
    /// InstantiateAndCreateAlgo with a fixed ExecutionAlgoName, so a route and its algo kind are
    /// paired only here.
    /// </summary>
    [Route("api/algos/")]
    [ApiController]
    public class AlgoCreationController : ControllerBase
    {
        private readonly SubWay _subWay;
        /// <summary>
        /// Used only to record unexpected failures in the create actions. Its Error method is
        /// awaited, so a slow logger delays the 500 response.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Supplies the session algo instance for a given algo name and API key id. Its only use is
        /// in InstantiateAndCreateAlgo.
        /// </summary>
        private readonly ExecutionAlgoHelper _executionAlgoHelper;
        /// <summary>
        /// All three dependencies come from the container; the controller holds no state between
        /// requests.
        /// </summary>
        public AlgoCreationController(SubWay subWay, ILogger logger, ExecutionAlgoHelper executionAlgoHelper)
        {
            _subWay = subWay;
            _logger = logger;
            _executionAlgoHelper = executionAlgoHelper;
        }

        #region Create

        /// <summary>
        /// Each create action below follows the same shape, so a change to error handling here has
        /// to be repeated in all of them.
        /// </summary>
        [HttpPost("create/smarttwap")]
        public async Task<ActionResult<AlgoCreationFeedback?>> Create([FromBody] SmartTWAPParams? parameters)
        {
            // A missing or unreadable body is rejected before the try block, so it returns 400
            // without being logged.
            if (parameters == null)
            {
                // Returned before any helper call, so no session algo is looked up for an empty
                // request.
                return BadRequest("Algo parameters are required.");
            }

            try
            {
                // Awaited inside the try, so failures from both instantiation and the algo's own
                // Create reach the catch clauses below.
                var feedback = await InstantiateAndCreateAlgo(ExecutionAlgoName.SmartTwap, parameters);

                // The feedback may be null. ASP.NET Core's default output formatters write a null
                // object result as 204 No Content rather than 200 with a body.
                return Ok(feedback);
            }
            catch (ArgumentException ex)
            {
                // Subtypes such as ArgumentNullException and ArgumentOutOfRangeException are
                // caught here too. Their message text is returned to the client unchanged,
                // including messages raised inside the helper or the algo.
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                // A null ApiKeyDTO on the parameters surfaces as a NullReferenceException from
                // InstantiateAndCreateAlgo and ends up here. It is logged and returned as 500
                // rather than 400.
                await _logger.Error(ex);
                // The fixed text keeps exception details out of the response, so the logged
                // exception is the only record of what failed.
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        /// <summary>
        /// The class route ends in a slash, so this resolves to api/algos/create/adaptivechase. All
        /// ten actions share the name Create and are told apart only by route and body type.
        /// </summary>
        [HttpPost("create/adaptivechase")]
        public async Task<ActionResult<AlgoCreationFeedback?>> Create([FromBody] AdaptiveChaseParams? parameters)
        {
            if (parameters == null)
            {
                return BadRequest("Algo parameters are required.");
            }

            try
            {
                var feedback = await InstantiateAndCreateAlgo(ExecutionAlgoName.AdaptiveChase, parameters);

                return Ok(feedback);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex);
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpPost("create/iceberg")]
        public async Task<ActionResult<AlgoCreationFeedback?>> Create([FromBody] IcebergParams? parameters)
        {
            if (parameters == null)
            {
                return BadRequest("Algo parameters are required.");
            }

            try
            {
                var feedback = await InstantiateAndCreateAlgo(ExecutionAlgoName.Iceberg, parameters);

                return Ok(feedback);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex);
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpPost("create/limitchase")]
        public async Task<ActionResult<AlgoCreationFeedback?>> Create([FromBody] LimitChaseParams? parameters)
        {
            if (parameters == null)
            {
                return BadRequest("Algo parameters are required.");
            }

            try
            {
                var feedback = await InstantiateAndCreateAlgo(ExecutionAlgoName.LimitChase, parameters);

                return Ok(feedback);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex);
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpPost("create/pov")]
        public async Task<ActionResult<AlgoCreationFeedback?>> Create([FromBody] POVParams? parameters)
        {
            if (parameters == null)
            {
                return BadRequest("Algo parameters are required.");
            }

            try
            {
                // The route segment pov maps to ExecutionAlgoName.PercentageOfVolume here.
                // Renaming either side means updating this pairing, since no other shown code ties
                // them together.
                var feedback = await InstantiateAndCreateAlgo(ExecutionAlgoName.PercentageOfVolume, parameters);

                return Ok(feedback);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex);
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpPost("create/scale")]
        public async Task<ActionResult<AlgoCreationFeedback?>> Create([FromBody] ScaleParams? parameters)
        {
            if (parameters == null)
            {
                return BadRequest("Algo parameters are required.");
            }

            try
            {
                var feedback = await InstantiateAndCreateAlgo(ExecutionAlgoName.Scale, parameters);

                return Ok(feedback);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex);
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpPost("create/swarm")]
        public async Task<ActionResult<AlgoCreationFeedback?>> Create([FromBody] SwarmParams? parameters)
        {
            if (parameters == null)
            {
                return BadRequest("Algo parameters are required.");
            }

            try
            {
                var feedback = await InstantiateAndCreateAlgo(ExecutionAlgoName.Swarm, parameters);

                return Ok(feedback);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex);
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpPost("create/thebusybastard")]
        public async Task<ActionResult<AlgoCreationFeedback?>> Create([FromBody] TheBusyBastardParams? parameters)
        {
            if (parameters == null)
            {
                return BadRequest("Algo parameters are required.");
            }

            try
            {
                var feedback = await InstantiateAndCreateAlgo(ExecutionAlgoName.TheBusyBastard, parameters);

                return Ok(feedback);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex);
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpPost("create/timeslice")]
        public async Task<ActionResult<AlgoCreationFeedback?>> Create([FromBody] TimeSliceParams? parameters)
        {
            if (parameters == null)
            {
                return BadRequest("Algo parameters are required.");
            }

            try
            {
                var feedback = await InstantiateAndCreateAlgo(ExecutionAlgoName.TimeSlice, parameters);

                return Ok(feedback);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex);
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpPost("create/wickcatcher")]
        public async Task<ActionResult<AlgoCreationFeedback?>> Create([FromBody] WickCatcherParams? parameters)
        {
            if (parameters == null)
            {
                return BadRequest("Algo parameters are required.");
            }

            try
            {
                // This is the last of the ten actions. Adding an algo kind means adding another
                // action like this one, with its own route, parameter type and ExecutionAlgoName,
                // because nothing maps them automatically.
                var feedback = await InstantiateAndCreateAlgo(ExecutionAlgoName.WickCatcher, parameters);

                return Ok(feedback);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (Exception ex)
            {
                await _logger.Error(ex);
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        #endregion Create



        /// <summary>
        /// Looks up the session algo by the UniqueId of the caller's ApiKeyDTO, then creates it
        /// from the same parameters.
        /// </summary>
        private async Task<AlgoCreationFeedback?> InstantiateAndCreateAlgo(ExecutionAlgoName name, ExecutionAlgoParameters parameters)
        {
            (bool success, ISessionAlgo? algoToCreate, ExecutionAlgoParameters? _) algoResult = await _executionAlgoHelper.InstantiateSessionAlgo(name, parameters.ApiKeyDTO.UniqueId);

            // Only the success flag is checked. The third tuple element, the helper's parameters,
            // is discarded, so the request's own parameters are the ones passed to Create.
            if (!algoResult.success)
            {
                // Thrown as ArgumentException so the create actions map it to 400 rather than 500.
                throw new ArgumentException("Could not instantiate algo type " + name.ToString());
            }

            // Once success is true, algoToCreate is used without a null check, so the helper must
            // return an instance whenever it reports success.
            var algo = algoResult.algoToCreate;

            // Algos started through this controller always record Cascadia as their creation
            // source.
            return await algo.Create(parameters, MITEVEX.WebService.Models.OrderCreationSource.Cascadia);
        }
    }
}
