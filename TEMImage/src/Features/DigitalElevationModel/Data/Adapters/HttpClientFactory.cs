/*
 * Builds JSON clients for the elevation web services. Timeouts, unreachable hosts, error statuses
 * and unreadable answers are turned into an ElevationServiceException that carries a failure kind.
 * The factory creates a new HttpClient on each call, using the given base address and a timeout in
 * seconds. The GET and both POST methods of JsonHttpClient all go through SendAsync, which sends
 * the request, checks the status and then reads the body as JSON.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using TEMImage.Features.DigitalElevationModel.Domain.Exceptions;
using TEMImage.Features.DigitalElevationModel.Domain.Interfaces;

namespace TEMImage.Features.DigitalElevationModel.Data.Adapters;

/// <summary>Clients for elevation web services, one a base address.</summary>
public class HttpClientFactory : Domain.Interfaces.IHttpClientFactory
{
    /// <summary>
    /// The default of 15 gives a 15 second timeout; a base address that is not an absolute URI
    /// makes the Uri constructor throw here.
    /// </summary>
    public IHttpClient GetClient(string baseAddress, int timeout = 15) =>
        new JsonHttpClient(new HttpClient { BaseAddress = new Uri(baseAddress), Timeout = TimeSpan.FromSeconds(timeout) });
}

/// <summary>
/// Sends and reads JSON; a failed request becomes an <see cref="ElevationServiceException"/> that
/// says why.
/// </summary>
internal sealed class JsonHttpClient(HttpClient client) : IHttpClient
{
    public Task<TResponse> GetAsync<TResponse>(string url, CancellationToken ct = default) where TResponse : class =>
        SendAsync<TResponse>(() => client.GetAsync(url, ct), ct);

    public Task<TResponse> PostJsonAsync<TResponse>(string url, object content, CancellationToken ct = default)
        where TResponse : class =>
        SendAsync<TResponse>(() => client.PostAsJsonAsync(url, content, ct), ct);

    public Task<TResponse> PostStringAsync<TResponse>(string url, string content, string mediaType, CancellationToken ct = default)
        where TResponse : class =>
        SendAsync<TResponse>(() => client.PostAsync(url, new StringContent(content, Encoding.UTF8, mediaType), ct), ct);

    /// <summary>
    /// The send arrives as a delegate so the request starts inside the try and its exceptions can
    /// be mapped to failure kinds.
    /// </summary>
    private static async Task<TResponse> SendAsync<TResponse>(Func<Task<HttpResponseMessage>> send, CancellationToken ct)
        where TResponse : class
    {
        HttpResponseMessage response;
        try
        {
            response = await send();
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A TaskCanceledException while the caller's token is not cancelled comes from the
            // HttpClient timeout; a cancellation the caller asked for is not caught and propagates
            // unchanged.
            throw new ElevationServiceException("The elevation service did not answer in time.", ElevationServiceFailure.Timeout, ex);
        }
        catch (HttpRequestException ex)
        {
            throw new ElevationServiceException($"The elevation service could not be reached: {ex.Message}", ElevationServiceFailure.Unreachable, ex);
        }

        // The response is disposed on every exit from here, error statuses and read failures
        // included.
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                // 429 maps to RateLimited, 500 and above to ServerError, any other failing status
                // to Unknown; e.g. 503 gives ServerError, 404 gives Unknown.
                var failure = response.StatusCode == HttpStatusCode.TooManyRequests ? ElevationServiceFailure.RateLimited
                    : (int)response.StatusCode >= 500 ? ElevationServiceFailure.ServerError
                    : ElevationServiceFailure.Unknown;
                throw new ElevationServiceException($"The elevation service answered {(int)response.StatusCode} {response.ReasonPhrase}.", failure);
            }
            try
            {
                // A body that is JSON null deserializes to null and is reported as an empty
                // answer; malformed JSON raises JsonException, which is mapped below.
                return await response.Content.ReadFromJsonAsync<TResponse>(ct)
                       ?? throw new ElevationServiceException("The elevation service sent an empty answer.", ElevationServiceFailure.Unknown);
            }
            catch (System.Text.Json.JsonException ex)
            {
                throw new ElevationServiceException("The elevation service's answer could not be read.", ElevationServiceFailure.Unknown, ex);
            }
        }
    }
}
