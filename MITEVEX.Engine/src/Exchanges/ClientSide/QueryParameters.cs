using MITEVEX.Core.Utilities;
using MITEVEX.Models.EngineModels;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.ClientSide;

/// <summary>
/// One REST request as the requestors build it: endpoint, verb, query or form parameters,
/// headers, an optional JSON body and the rate-limit topics it is charged to.
/// </summary>
public class QueryParameters
{
    public string EndPoint { get; set; } = string.Empty;
    public HttpMethod Method { get; set; } = HttpMethod.Get;
    public StringObjectPairCollection Parameters { get; set; } = new();
    public StringObjectPairCollection Headers { get; set; } = new();
    public string? JsonToPost { get; set; }
    public bool PerformAuthentication { get; set; }
    public List<RateLimitTopicAndWeight> RateLimitTopicsAndWeight { get; set; } = new();
    /// <summary>
    /// Stamped by the requestor when the request actually goes out.
    /// </summary>
    public DateTime RequestTimeUTC { get; set; }
    public SyncHelper? SyncHelper { get; set; }

    public override string ToString()
    {
        return Parameters.Count == 0 ? $"{Method} {EndPoint}" : $"{Method} {EndPoint}?{WebRequestHelpers.GetQueryString(Parameters)}";
    }
}
