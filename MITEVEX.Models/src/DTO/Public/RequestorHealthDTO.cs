/*
 * Record reporting an HTTP requestor's load and requests per minute alongside an API key id and
 * node ids. The constructor fills only the requestor id, load and rate, leaving ApiKeyUniqueId and
 * NodeIds null until assigned.
 */
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Models.DTO.Public;

public record RequestorHealthDTO : IHasNodeId
{
    #region Public properties
    public string ApiKeyUniqueId { get; set; }
    public string HttpRequestorId { get; set; }
    public int Load { get; set; }
    public int RequestsPerMinute { get; set; }
    public string NodeIds { get; set; }
    #endregion

    #region Public constructors
    public RequestorHealthDTO(string httpRequestorId, int load, int requestsPerMinute)
    {
        HttpRequestorId = httpRequestorId;
        Load = load;
        RequestsPerMinute = requestsPerMinute;
    }
    #endregion
}
