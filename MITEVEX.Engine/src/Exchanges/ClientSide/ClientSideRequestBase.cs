/*
 * Builds the client-side socket requests. The general request serializes its message to JSON once,
 * in the constructor, and Json returns that fixed text after that. The ping request always sends
 * the bare text ping.
 */
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.NewDelhi;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Algo.Bots.Spreader;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels.API;
using MITEVEX.Models.EngineModels.Automations;
using System.Text.Json.Serialization;

namespace MITEVEX.Engine.Exchanges.ClientSide
{
    public class ClientSideRequestBase : BosSocketRequestBase
    {
        private string _json { get; set; }

        public ClientSideRequestBase(BosSocketRequestType requestType, SWSocketMessage message) : base(requestType) =>
            _json = SWSerializer.SerializeIgnoreNull(message);

        /// <summary>
        /// JsonIgnore keeps this text out of the JSON produced when the request object itself is
        /// serialized.
        /// </summary>
        [JsonIgnore]
        public override string Json => _json;
    }

    public class ClientSidePingRequest : BosSocketRequestBase
    {
        public ClientSidePingRequest() : base(BosSocketRequestType.Ping) { }

        [JsonIgnore]
        public override string Json => "ping";
    }
}
