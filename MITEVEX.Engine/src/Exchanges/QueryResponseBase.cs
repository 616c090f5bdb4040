using System.Net;
using MITEVEX.Models.Logging;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// What came back for one request: status, headers, the raw body and, when the request
    /// failed, the error built from it.
    /// </summary>
    public class QueryResponseBase
    {
        public HttpStatusCode StatusCode { get; set; }
        public Dictionary<string, string> ResponseHeaders { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string ResultJson { get; set; } = string.Empty;
        public ExchangeError? ExchangeError { get; set; }
    }

    /// <summary>
    /// A response whose body was read as T.
    /// </summary>
    public class QueryResponseBase<T> : QueryResponseBase
    {
        public T Result { get; set; } = default!;
    }
}
