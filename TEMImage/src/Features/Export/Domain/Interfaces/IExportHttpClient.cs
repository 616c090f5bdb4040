/*
 * Disposable HTTP client that downloads a resource as a byte array.
 */
namespace TEMImage.Features.Export.Domain.Interfaces;

public interface IExportHttpClient : IDisposable
{
    Task<byte[]> GetByteArrayAsync(string requestUri, CancellationToken cancellationToken = default);
}
