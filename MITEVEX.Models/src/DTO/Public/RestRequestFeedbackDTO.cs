/*
 * Record of one REST request, built with its identity and text and completed afterwards; it
 * carries NodeIds through IHasNodeId.
 */
using System.Net;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Logging;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.DTO.Public;

/// <summary>
/// One REST request to an exchange: what was asked (Message), when, and how it ended.
/// </summary>
public record RestRequestFeedbackDTO : IHasNodeId
{
    /// <summary>
    /// Only Id, Message and HttpRequestorId are set here; the times, status code and exchange error
    /// stay null until assigned later.
    /// </summary>
    public RestRequestFeedbackDTO(long id, string message, string httpRequestorId)
    {
        Id = id;
        Message = message;
        HttpRequestorId = httpRequestorId;
    }

    public long Id { get; set; }
    public string Message { get; set; }
    public string HttpRequestorId { get; set; }
    public string ApiKeyUniqueId { get; set; }
    public int BobId { get; set; }
    public ExchangeName Exchange { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public HttpStatusCode? StatusCode { get; set; }
    public ExchangeError? ExchangeError { get; set; }
    public string NodeIds { get; set; }
}
