/*
 * Points the shared Bybit public stream logic at the linear-contract endpoints. The constructor
 * passes every argument unchanged to BybitPublicSocketBase, so only the two URL properties set
 * this class apart.
 */
using MITEVEX.Engine.Credentials;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Exchanges.Bybit
{
    public class BybitLinearPublicSocket : BybitPublicSocketBase
    {
        public BybitLinearPublicSocket(
            Func<BybitSocketResponse, Task> messageHandler,
            ApiKey key,
            ILogger logger,
            string name,
            string description,
            ServicePackages.IEngineExchangeServicePackage exchangeServicePackage,
            ISWFunnel sWFunnel
            ) : base(messageHandler, key, logger, name, description, exchangeServicePackage, sWFunnel)
        {
        }
        /// <summary>
        /// The testnet and live addresses differ only in host, and the path ending selects the
        /// linear category; both go through the inherited StreamUrl.
        /// </summary>
        public override string WsUrlTest => StreamUrl("wss://stream-testnet.bybit.com/v5/public/linear");
        public override string WsUrlLive => StreamUrl("wss://stream.bybit.com/v5/public/linear");
    }
}
