/*
 * Three socket classes for the futures exchange, built on BosSocketBase. The abstract base only
 * forwards its constructor arguments. The public and private classes have the same shape: a
 * forwarding constructor plus overrides of both URL properties and GetAuthenticationRequest, all
 * of which throw NotImplementedException. The URL overrides are expression-bodied throw
 * expressions, so constructing either socket succeeds and the exception appears only when
 * something reads a URL or asks for an authentication request.
 */
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.KrakenFutures
{
    public abstract class KrakenFuturesBosSocketBase : BosSocketBase
    {
        protected KrakenFuturesBosSocketBase(ApiKey key, Logging.Logger logger, string name, string description, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel) : base(key, logger, name, description, exchangeServicePackage, sWFunnel)
        {
        }
    }
    public class PublicKrakenFuturesBosSocket : KrakenFuturesBosSocketBase
    {
        public PublicKrakenFuturesBosSocket(ApiKey key, Logging.Logger logger, string name, string description, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel) : base(key, logger, name, description, exchangeServicePackage, sWFunnel)
        {
        }

        /// <summary>
        /// The throw runs on every get, not at construction, and WsUrlLive behaves the same way.
        /// </summary>
        public override string WsUrlTest => throw new NotImplementedException();

        public override string WsUrlLive => throw new NotImplementedException();

        protected override Task<BosSocketRequestBase> GetAuthenticationRequest()
        {
            throw new NotImplementedException();
        }
    }

    public class PrivateKrakenFuturesBosSocket : KrakenFuturesBosSocketBase
    {
        public PrivateKrakenFuturesBosSocket(ApiKey key, Logging.Logger logger, string name, string description, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel) : base(key, logger, name, description, exchangeServicePackage, sWFunnel)
        {
        }

        public override string WsUrlTest => throw new NotImplementedException();

        public override string WsUrlLive => throw new NotImplementedException();

        /// <summary>
        /// Same behaviour as the public class; the private class differs only in its name.
        /// </summary>
        protected override Task<BosSocketRequestBase> GetAuthenticationRequest()
        {
            throw new NotImplementedException();
        }
    }
}
