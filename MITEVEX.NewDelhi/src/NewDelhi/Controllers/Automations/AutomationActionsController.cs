/*
 * Exposes HTTP endpoints under api/automations/ that act on automation workers held by an injected
 * AutomationManager. Each per-automation action takes a GUID from the route and filters the
 * manager's AutomationsWorkers by AutomationModel.Id. It proceeds only when exactly one worker
 * matches, then calls that worker, or the manager for removal and creation. Exceptions become
 * status codes: ArgumentException gives 400, and InvalidOperationException gives 503 only in the
 * four POST actions that catch it. Anything else is logged through the injected logger and
 * returned as a generic 500.
 */
using Microsoft.AspNetCore.Mvc;
using MITEVEX.Engine.Automations;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.NewDelhi.Controllers.Automations
{
    [Route("api/automations/")]
    [ApiController]
    public class AutomationActionsController : ControllerBase
    {
        /// <summary>
        /// Awaited in every catch-all handler with the exception and the calling action's name;
        /// Error is the only member used here.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// Supplies the worker collection that every lookup filters, and is called directly for
        /// creation and for stop-and-remove.
        /// </summary>
        private readonly AutomationManager _automationManager;

        /// <summary>
        /// Stores both dependencies as given; neither is checked for null.
        /// </summary>
        public AutomationActionsController(ILogger logger, AutomationManager automationManager)
        {
            _logger = logger;
            _automationManager = automationManager;
        }

        [HttpPost("{guid}/start")]
        public async Task<ActionResult<bool>> Start(Guid guid)
        {
            try
            {
                // ToList materialises the filter once, so the count check and Single below read
                // the same list instead of re-running the query.
                var matchingWorkers = _automationManager.AutomationsWorkers.Where(x => x.AutomationModel.Id == guid).ToList();

                // Zero matches and duplicate IDs both get this 400 message, so Single below cannot
                // throw on count; for example, two workers sharing one Id also report "Could not
                // find".
                if (matchingWorkers.Count != 1)
                {
                    return BadRequest($"Could not find automation with ID: {guid}");
                }

                // An InvalidOperationException raised while starting is reported as 503 with its
                // message by the handler below, not logged.
                await matchingWorkers.Single().StartAutomationProcesses();

                return Ok(true);
            }
            catch (ArgumentException e)
            {
                return BadRequest(e.Message);
            }
            catch (InvalidOperationException e)
            {
                // Unlike the catch-all below, this path writes nothing to the logger.
                return StatusCode(503, e.Message);
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(Start));
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpPost("{guid}/disable")]
        public async Task<ActionResult<bool>> Disable(Guid guid)
        {
            try
            {
                var matchingWorkers = _automationManager.AutomationsWorkers.Where(x => x.AutomationModel.Id == guid).ToList();

                if (matchingWorkers.Count != 1)
                {
                    return BadRequest($"Could not find automation with ID: {guid}");
                }

                // Acts on the worker directly, whereas removal further down hands the worker's
                // model to the manager instead.
                await matchingWorkers.Single().DisableAutomation();

                return Ok(true);
            }
            catch (ArgumentException e)
            {
                return BadRequest(e.Message);
            }
            catch (InvalidOperationException e)
            {
                return StatusCode(503, e.Message);
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(Disable));
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpPost("{guid}/remove")]
        public async Task<ActionResult<bool>> StopAndRemove(Guid guid)
        {
            try
            {
                var matchingWorkers = _automationManager.AutomationsWorkers.Where(x => x.AutomationModel.Id == guid).ToList();

                if (matchingWorkers.Count != 1)
                {
                    return BadRequest($"Could not find automation with ID: {guid}");
                }

                var matchingWorker = matchingWorkers.Single();

                // The manager receives the matched worker's AutomationModel, not the worker
                // itself, and performs the stop and the removal.
                await _automationManager.StopAndRemoveAutomation(matchingWorker.AutomationModel);

                return Ok(true);
            }
            catch (ArgumentException e)
            {
                return BadRequest(e.Message);
            }
            catch (InvalidOperationException e)
            {
                return StatusCode(503, e.Message);
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(StopAndRemove));
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpPost("{guid}/get")]
        public async Task<ActionResult<AutomationModel>> Get(Guid guid)
        {
            try
            {
                var matchingWorkers = _automationManager.AutomationsWorkers.Where(x => x.AutomationModel.Id == guid).ToList();

                if (matchingWorkers.Count != 1)
                {
                    return BadRequest($"Could not find automation with ID: {guid}");
                }

                var matchingWorker = matchingWorkers.Single();

                // Returns the worker's current AutomationModel property with no awaited call; the
                // async signature is needed only for the logger call in the catch-all.
                return Ok(matchingWorker.AutomationModel);
            }
            catch (ArgumentException e)
            {
                return BadRequest(e.Message);
            }
            catch (InvalidOperationException e)
            {
                return StatusCode(503, e.Message);
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(Get));
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpGet("{guid}/logs")]
        public async Task<ActionResult<List<AutomationLogItemBase>>> GetAutomationLogs(Guid guid, [FromQuery] bool recentOnly)
        {
            try
            {
                var matchingWorkers = _automationManager.AutomationsWorkers.Where(x => x.AutomationModel.Id == guid).ToList();

                if (matchingWorkers.Count != 1)
                {
                    return BadRequest($"Could not find automation with ID: {guid}");
                }

                var matchingWorker = matchingWorkers.Single();

                // recentOnly binds to false when the query string omits it, so the full history is
                // returned unless the caller asks otherwise.
                if (recentOnly)
                {
                    var logs = await matchingWorker.GetRecentLogs();
                    return Ok(logs);
                }
                else
                {
                    var logs = await matchingWorker.GetFullLogHistory();
                    return Ok(logs);
                }
            }
            catch (ArgumentException e)
            {
                return BadRequest(e.Message);
            }
            catch (Exception e)
            {
                // This action has no InvalidOperationException handler, so such exceptions are
                // logged here and return 500 rather than 503; the same holds for the three actions
                // below.
                await _logger.Error(e, nameof(GetAutomationLogs));
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpGet("{guid}/notReadyReason")]
        public async Task<ActionResult<List<KeyValuePair<AutomationNotReadyReason, object?>>>> GetAutomationNotReadyReason(Guid guid)
        {
            try
            {
                var matchingWorkers = _automationManager.AutomationsWorkers.Where(x => x.AutomationModel.Id == guid).ToList();

                if (matchingWorkers.Count != 1)
                {
                    return BadRequest($"Could not find automation with ID: {guid}");
                }

                var matchingWorker = matchingWorkers.Single();

                // The declared result is a list of reason/value pairs whose values may be null.
                var result = await matchingWorker.GetAutomationNotReadyReason();

                return Ok(result);
            }
            catch (ArgumentException e)
            {
                return BadRequest(e.Message);
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(GetAutomationNotReadyReason));
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpGet("{guid}/validateRevision")]
        public async Task<ActionResult<AutomationRevisionValidationResult>> ValidateRevision(Guid guid, [FromBody] AutomationModelRevision newAutomationModelRevision)
        {
            try
            {
                var matchingWorkers = _automationManager.AutomationsWorkers.Where(x => x.AutomationModel.Id == guid).ToList();

                if (matchingWorkers.Count != 1)
                {
                    return BadRequest($"Could not find automation with ID: {guid}");
                }

                var matchingWorker = matchingWorkers.Single();

                // The revision bound from the request body goes straight to the worker, and its
                // validation result is returned as-is with 200.
                var result = await matchingWorker.ValidateRevision(newAutomationModelRevision);

                return Ok(result);
            }
            catch (ArgumentException e)
            {
                return BadRequest(e.Message);
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(ValidateRevision));
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }

        [HttpPost("create")]
        public async Task<ActionResult<AutomationModel>> Create([FromBody] AutomationParameters parameters)
        {
            try
            {
                // Rejects a missing body before the manager is called; an ArgumentException from
                // CreateAutomation is also mapped to 400 by the handler below.
                if (parameters == null)
                {
                    return BadRequest("Automation creation parameters cannot be null.");
                }

                var newAutomationWorker = await _automationManager.CreateAutomation(parameters);

                // The response comes from GetLatestAutomationModel on the new worker, rather than
                // from the AutomationModel property the other actions read.
                var result = await newAutomationWorker.GetLatestAutomationModel();

                return Ok(result);
            }
            catch (ArgumentException e)
            {
                return BadRequest(e.Message);
            }
            catch (Exception e)
            {
                await _logger.Error(e, nameof(Create));
                return StatusCode(500, "An error occurred while processing your request.");
            }
        }
    }
}
