/*
 * Opens a VALR websocket on the account endpoint. It has no subscribe methods, so incoming
 * messages are handled only by the inherited ProcessMessage and the processor passed to the base
 * constructor.
 */
using MITEVEX.Models.Interfaces;
using MITEVEX.Engine.ServicePackages;
using System;
using System.Threading.Tasks;
using MITEVEX.Engine.Credentials;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Exchanges.VALR;

public class VALRAccountsBosSocket : VALRBosSocketBase
{
    public override string WsUrlLive => "wss://api.valr.com/ws/account";
    public VALRAccountsBosSocket(ApiKey key, ILogger logger, Func<VALR_Base_Socket_Message<object>, Task> messageProcessor, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel) : base(key, logger, messageProcessor, "VALR Accounts BosSocket", "Socket connection for VALR private data - no subscriptions, data simply gets pushed.", exchangeServicePackage, sWFunnel)
    {
    }
}
