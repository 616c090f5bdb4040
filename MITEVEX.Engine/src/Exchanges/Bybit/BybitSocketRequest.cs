/*
 * JSON body for Bybit socket operations: op, req_id and an args list that starts out empty. The
 * request type given to the constructor lets the base class tell subscribe, unsubscribe and other
 * requests apart.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.Sockets;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.Bybit
{
    public class BybitSocketRequest : BosSocketRequestBase
    {
        [JsonPropertyName("args")]
        public List<string> Args { get; set; } = new List<string>();

        public BybitSocketRequest(BosSocketRequestType requestType)
            : base(requestType)
        {
        }

        [JsonPropertyName("req_id")]
        public string? ReqId { get; set; }

        [JsonPropertyName("op")]
        public string? Op { get; set; }

        [JsonIgnore]
        public override string Json =>
            this.Serialize();
    }
}
