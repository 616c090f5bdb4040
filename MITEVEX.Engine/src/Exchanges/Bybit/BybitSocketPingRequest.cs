/*
 * Heartbeat message for the Bybit socket. It serializes to an object whose only field is op, fixed
 * to "ping" by its private setter, and it is tagged as a ping request type for the base class.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.Sockets;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.Bybit
{
    public class BybitSocketPingRequest : BosSocketRequestBase
    {
        [JsonPropertyName("op")]
        public string Op { get; private set; } = "ping";

        public BybitSocketPingRequest()
            : base(BosSocketRequestType.Ping)
        {
        }

        [JsonIgnore]
        public override string Json =>
            this.Serialize();
    }
}
