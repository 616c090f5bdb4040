/*
 * A generic socket request whose body is an operation name plus a list of arguments of type T,
 * written out as an object with op and args.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.Sockets;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.OKX
{
    public class OKX_WebSocket_Request_Base<T> : BosSocketRequestBase
    {
        #region Ctor

        /// <summary>
        /// Only the request type goes to the base class; Operation and Arguments are set afterward.
        /// </summary>
        public OKX_WebSocket_Request_Base(BosSocketRequestType requestType) : base(requestType)
        {

        }

        #endregion

        /// <summary>
        /// The arguments to send
        /// </summary>
        [JsonPropertyName("args")]
        public List<T> Arguments { get; set; } = new List<T>();
        /// <summary>
        /// The operation to send
        /// </summary>
        [JsonPropertyName("op")]
        public string Operation { get; set; }

        /// <summary>
        /// Excluded so that serializing this object does not read Json again, which would make the
        /// getter call itself without end.
        /// </summary>
        [JsonIgnore]
        public override string Json => SWSerializer.Serialize(this);
    }
}
