using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.ViewModels.NftModels
{
    /// <summary>
    /// Fetches NFT images for the image dialog. Only the headers are awaited, so the dialog can
    /// check the declared type and length before it reads the body; a request that fails to reach
    /// the server becomes an NftImageRequestException whose message the dialog shows.
    /// </summary>
    public sealed class NftImageHttpLoader
    {
        private readonly HttpClient _client;

        private NftImageHttpLoader(HttpClient client)
        {
            _client = client;
        }

        public static NftImageHttpLoader Create(TimeSpan timeout) => new(new HttpClient { Timeout = timeout });

        public async Task<HttpResponseMessage> GetAsync(Uri uri, CancellationToken cancellationToken)
        {
            try
            {
                return await _client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            }
            catch (HttpRequestException ex)
            {
                throw new NftImageRequestException($"Could not reach {uri.Host} to load the NFT image.", ex);
            }
        }
    }

    public sealed class NftImageRequestException : Exception
    {
        public NftImageRequestException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
