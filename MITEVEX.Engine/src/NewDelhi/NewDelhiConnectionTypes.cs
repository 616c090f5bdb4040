using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MITEVEX.Engine.NewDelhi
{
    /// <summary>
    /// A trading server (NewDelhi node) the client side connects to.
    /// </summary>
    public interface IServerConfig
    {
        string BaseAddress { get; }
        int NewDelhiId { get; }
        string FriendlyName { get; }
    }

    /// <summary>
    /// Signs what the client side sends to a trading server.
    /// </summary>
    public interface INewDelhiRequestSigner
    {
        void SignHttpRequest(HttpRequestMessage request, string payload);

        Dictionary<string, string> GetWebSocketHeaders(string url);
    }

    /// <summary>
    /// Prepares the signer for a server before the client side connects to it.
    /// </summary>
    public interface INewDelhiConnectionAuthenticator
    {
        Task<INewDelhiRequestSigner> PrepareAsync(IServerConfig config, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Which part of the engine a socket channel serves.
    /// </summary>
    public enum NewDelhiChannelArea
    {
        Unsupported,
        Public,
        Private,
        Algo,
        Bot,
        Automation
    }
}
