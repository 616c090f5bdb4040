namespace TEMImage.Features.DigitalElevationModel.Domain.Interfaces;

public interface IHttpClient
{
    /// <summary>
    /// Gets the URL and deserialises the body into TResponse.
    /// </summary>
    Task<TResponse> GetAsync<TResponse>(string url, CancellationToken ct = default) where TResponse : class;

    /// <summary>
    ///     Posts a request body as JSON and deserialises the response body into
    ///     <typeparamref name="TResponse" />.
    /// </summary>
    /// <param name="url">The absolute URL of the endpoint.</param>
    /// <param name="content">The object the request body is serialised from.</param>
    /// <param name="ct">CancellationToken.</param>
    Task<TResponse> PostJsonAsync<TResponse>(
        string url,
        object content,
        CancellationToken ct = default) where TResponse : class;

    /// <summary>
    ///     Posts a raw string body with an explicit media type and deserialises the
    ///     response body into <typeparamref name="TResponse" />.
    /// </summary>
    Task<TResponse> PostStringAsync<TResponse>(
        string url,
        string content,
        string mediaType,
        CancellationToken ct = default) where TResponse : class;
}
