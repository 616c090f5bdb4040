/*
 * Exposes HTTP endpoints under api/algos/ that start, stop, list, fetch, archive and email logs
 * for execution algos, passing all work to the injected ExecutionAlgoManager. Start and stop look
 * only among live session algos, while archive and email-logs try the session first and fall back
 * to the manager's historical lookup. Every action maps an ArgumentException to 400 with its
 * message, and logs any other exception through the injected logger before returning a generic 500
 * whose text hides the exception details.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using MITEVEX.Engine.Algos.Execution;
using MITEVEX.Models;
using MITEVEX.Models.EngineModels.API;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Utilities;

namespace MITEVEX.NewDelhi.Controllers.Algos;

[Route("api/algos/")]
[ApiController]
public class AlgoActionsController : ControllerBase
{
    private readonly ILogger _logger;
    private readonly ExecutionAlgoManager _executionAlgoManager;

    public AlgoActionsController(ILogger logger, ExecutionAlgoManager executionAlgoManager)
    {
        _logger = logger;
        _executionAlgoManager = executionAlgoManager;
    }

    [HttpPost("{guid}/start")]
    public async Task<ActionResult<bool>> Start(Guid guid)
    {
        try
        {
            // Only session algos are searched, so a GUID that exists only historically cannot be
            // started here and gets a 400 rather than a 404.
            if (_executionAlgoManager.TryGetSessionAlgo(guid, out var sessionAlgo) is false)
            {
                return BadRequest($"Could not find session algo with GUID: {guid}");
            }

            await sessionAlgo.Start();

            return Ok(true);
        }
        catch (ArgumentException argEx)
        {
            return BadRequest(argEx.Message);
        }
        catch (Exception ex)
        {
            // The logger's Error call is awaited before the 500 is built, so the failure is
            // recorded before the response is returned.
            await _logger.Error(ex, nameof(Start));
            return StatusCode(500, "An error occurred while processing your request.");
        }
    }

    [HttpPost("{guid}/stop")]
    public async Task<ActionResult<bool>> Stop(Guid guid)
    {
        try
        {
            if (_executionAlgoManager.TryGetSessionAlgo(guid, out var sessionAlgo) is false)
            {
                return BadRequest($"Could not find session algo with GUID: {guid}");
            }

            // The stop reason is fixed, so every stop issued through this endpoint carries
            // StoppedByUserFromPresentation whatever the caller intended.
            await sessionAlgo.Stop(AlgorithmStopReason.StoppedByUserFromPresentation);

            return Ok(true);
        }
        catch (ArgumentException argEx)
        {
            return BadRequest(argEx.Message);
        }
        catch (Exception ex)
        {
            await _logger.Error(ex, nameof(Stop));
            return StatusCode(500, "An error occurred while processing your request.");
        }
    }

    [HttpGet("session")]
    public async Task<ActionResult<List<ISessionAlgo>>> GetSessionAlgos()
    {
        try
        {
            // The manager call is synchronous; the action is async only so the catch block can
            // await the logger.
            var algos = _executionAlgoManager.GetSessionAlgos();
            return Ok(algos);
        }
        catch (ArgumentException argEx)
        {
            return BadRequest(argEx.Message);
        }
        catch (Exception ex)
        {
            await _logger.Error(ex, nameof(GetSessionAlgos));
            return StatusCode(500, "An error occurred while processing your request.");
        }
    }

    [HttpGet("cached")]
    public async Task<ActionResult<List<AlgoOverview>>> GetCachedAlgos()
    {
        try
        {
            var algos = await _executionAlgoManager.GetAllCachedAlgos();
            return Ok(algos);
        }
        catch (ArgumentException argEx)
        {
            return BadRequest(argEx.Message);
        }
        catch (Exception ex)
        {
            await _logger.Error(ex, nameof(GetCachedAlgos));
            return StatusCode(500, "An error occurred while processing your request.");
        }
    }

    [HttpGet("{guid}/historical")]
    public async Task<ActionResult<string>> GetHistoricalAlgo(Guid guid)
    {
        try
        {
            // A null result means no algo with this GUID was found, which the next check turns
            // into a 400.
            ISessionAlgo historicalAlgo =
                await _executionAlgoManager.GetHistoricalAlgo(guid);

            if (historicalAlgo is null)
            {
                return BadRequest($"Could not find algo with GUID: {guid}");
            }

            // The response body is the algo's persisted serialised string, not the session object
            // itself.
            string data =
                historicalAlgo.GetSerialisedAlgoToPersist();

            return Ok(data);
        }
        catch (ArgumentException argEx)
        {
            return BadRequest(argEx.Message);
        }
        catch (Exception ex)
        {
            await _logger.Error(ex, nameof(GetHistoricalAlgo));
            return StatusCode(500, "An error occurred while processing your request.");
        }
    }

    [HttpPost("{guid}/archive")]
    public async Task<ActionResult<bool>> ArchiveAlgo(Guid guid)
    {
        try
        {
            // When the session lookup fails, its out value is replaced by the historical lookup,
            // so the null check below covers a miss in both places.
            if (_executionAlgoManager.TryGetSessionAlgo(guid, out ISessionAlgo historicalAlgo) is false)
            {
                historicalAlgo =
                    await _executionAlgoManager.GetHistoricalAlgo(guid);
            }

            if (historicalAlgo is null)
            {
                return BadRequest($"Could not find algo with GUID: {guid}");
            }

            // A false result from the manager is still sent with status 200, so callers must read
            // the body to tell whether archiving succeeded.
            bool archiveSucceeded =
                await _executionAlgoManager.ArchiveAlgo(historicalAlgo);

            return Ok(archiveSucceeded);
        }
        catch (ArgumentException argEx)
        {
            return BadRequest(argEx.Message);
        }
        catch (Exception ex)
        {
            await _logger.Error(ex, nameof(ArchiveAlgo));
            return StatusCode(500, "An error occurred while processing your request.");
        }
    }

    [HttpPost("{guid}/email-logs")]
    public async Task<ActionResult<SendAlgoLogsFeedback>> SendAlgoLogs(Guid guid, [FromBody] SendAlgoLogsRequest logsRequest)
    {
        try
        {
            if (_executionAlgoManager.TryGetSessionAlgo(guid, out ISessionAlgo? messyHistoricalAlgo) is false)
            {
                messyHistoricalAlgo =
                    await _executionAlgoManager.GetHistoricalAlgo(guid);
            }

            // The type pattern both rejects null and binds a non-nullable variable; a miss returns
            // a feedback object with the message through the implicit ActionResult conversion,
            // which gives status 200 rather than 400.
            if (messyHistoricalAlgo is not ISessionAlgo historicalAlgo)
            {
                return new SendAlgoLogsFeedback($"Could not find algo with GUID: {guid}");
            }

            // Only UserDescription is taken from the request body and passed to the algo, which
            // builds the feedback returned to the caller.
            SendAlgoLogsFeedback emailFeedback = await historicalAlgo.SendAlgoLogs(logsRequest.UserDescription);

            return Ok(emailFeedback);
        }
        catch (ArgumentException argEx)
        {
            return BadRequest(argEx.Message);
        }
        catch (Exception ex)
        {
            await _logger.Error(ex, nameof(SendAlgoLogs));
            return StatusCode(500, "An error occurred while processing your request.");
        }
    }
}
