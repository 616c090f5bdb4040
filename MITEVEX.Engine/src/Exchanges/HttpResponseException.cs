using System.Net;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// A reply with a status outside 2xx; the message is the body the server sent.
    /// </summary>
    public class HttpResponseException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public HttpResponseException(HttpStatusCode statusCode, string responseBody) : base(responseBody)
        {
            StatusCode = statusCode;
        }
    }
}
