/*
 * Two implementations of the request-signing interface. The ECDSA signer keeps one saved client
 * credential and passes its public and private key strings to extension methods, which sign HTTP
 * requests and build WebSocket header items. The debug signer signs nothing, and as a connection
 * authenticator it hands back itself.
 */
using System.Collections.Generic;
using System.Net.Http;
using MITEVEX.Engine.Credentials;

namespace MITEVEX.Engine.NewDelhi
{
    /// <summary>
    /// Adds P-256 ECDSA signatures to NewDelhi requests.
    /// The private key remains local.
    /// </summary>
    public class EcdsaNewDelhiRequestSigner : INewDelhiRequestSigner
    {
        /// <summary>
        /// Set once in the constructor and read on every signing call, so all requests from this
        /// signer use the same key pair.
        /// </summary>
        private readonly NewDelhiClientCredential _credential;

        public EcdsaNewDelhiRequestSigner(NewDelhiClientCredential credential)
        {
            _credential = credential;
        }

        public void SignHttpRequest(HttpRequestMessage request, string payload)
        {
            request.SignECDSARequest(payload, _credential.PublicKey, _credential.PrivateKey);
        }

        public Dictionary<string, string> GetWebSocketHeaders(string url)
        {
            return url.GetWebSocketECDSAHeaderItems(_credential.PublicKey, _credential.PrivateKey);
        }
    }

    /// <summary>Leaves requests unsigned.</summary>
    public class DebugNewDelhiRequestSigner : INewDelhiRequestSigner, INewDelhiConnectionAuthenticator
    {
        public System.Threading.Tasks.Task<INewDelhiRequestSigner> PrepareAsync(IServerConfig config, System.Threading.CancellationToken cancellationToken = default)
        {
            // Checked before returning so that a caller whose token is already cancelled gets an
            // exception rather than a signer.
            cancellationToken.ThrowIfCancellationRequested();
            return System.Threading.Tasks.Task.FromResult<INewDelhiRequestSigner>(this);
        }

        public void SignHttpRequest(HttpRequestMessage request, string payload) { }
        /// <summary>
        /// An empty dictionary means a WebSocket connection gets no extra headers.
        /// </summary>
        public Dictionary<string, string> GetWebSocketHeaders(string url) => [];
    }
}
