/*
 * Builds a socket ping whose body is plain text rather than a serialized object.
 */
using MITEVEX.Engine.Exchanges.Sockets;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.OKX
{
    public class OKX_Ping : BosSocketRequestBase
    {
        public OKX_Ping(BosSocketRequestType requestType) : base(requestType)
        {

        }
        /// <summary>
        /// Returns the bare word ping, not JSON.
        /// </summary>
        public override string Json => "ping";
    }
}
