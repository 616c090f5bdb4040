/*
 * Lets the export feature download bytes through its own interface: the factory takes a named
 * client from IHttpClientFactory and wraps it, and the wrapper forwards only byte-array GET
 * requests.
 */
using TEMImage.Features.Export.Domain.Interfaces;

namespace TEMImage.Features.Export.Data.Adapters
{
    /// <summary>
    /// Simple wrapper so HttpClient implements IExportHttpClient.
    /// </summary>
    public class ExportHttpClient : IExportHttpClient, IDisposable
    {
        private readonly HttpClient _client;

        public ExportHttpClient(HttpClient client)
        {
            _client = client;
        }

        public Task<byte[]> GetByteArrayAsync(string requestUri, CancellationToken cancellationToken = default)
        {
            return _client.GetByteArrayAsync(requestUri, cancellationToken);
        }

        public void Dispose()
        {
            // Disposing the wrapper also disposes the HttpClient it holds, so the wrapper owns its
            // client.
            _client.Dispose();
        }
    }


    /// <summary>
    /// Factory that wraps IHttpClientFactory to create IExportHttpClient instances.
    /// </summary>
    public class ExportHttpClientFactory : IExportHttpClientFactory
    {
        private readonly IHttpClientFactory _factory;

        public ExportHttpClientFactory(IHttpClientFactory factory)
        {
            _factory = factory;
        }

        public IExportHttpClient CreateClient(string name = "")
        {
            // The empty default name selects the factory's default, unnamed client configuration.
            var httpClient = _factory.CreateClient(name);
            return new ExportHttpClient(httpClient);
        }
    }
}
