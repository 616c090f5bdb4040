/*
 * Checks whether an HTTPS endpoint answers at all by sending one GET and counting any response
 * headers as success, whatever the status code. Each call links the caller's token to a per-probe
 * timeout and maps the way the request ended to a failure kind. The parameterless constructor
 * shares one process-wide HttpClient with its own timeout disabled, so the probe's timeout is the
 * only limit.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MITEVEX.Utilities;

internal readonly record struct HttpsProbeResult(
    bool ResponseReceived,
    HttpsProbeFailure Failure,
    HttpStatusCode? HttpStatusCode = null)
{
    public static HttpsProbeResult Reachable { get; } = new(true, HttpsProbeFailure.None);
}

internal sealed class HttpConnectivityProbe : IHttpsConnectivityProbe
{
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(2);
    private static readonly HttpClient SharedHttpClient = CreateSharedHttpClient();

    private readonly HttpClient _httpClient;
    private readonly TimeSpan _timeout;

    public HttpConnectivityProbe()
        : this(SharedHttpClient, DefaultTimeout)
    {
    }

    internal HttpConnectivityProbe(HttpClient httpClient, TimeSpan timeout)
    {
        _httpClient = httpClient;
        _timeout = timeout;
    }

    public async Task<HttpsProbeResult> ProbeAsync(Uri endpoint, CancellationToken cancellationToken)
    {
        using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timer cancels only the linked source, so the caller's token is untouched; with the
        // 2-second default, a hung handshake ends as Timeout.
        timeoutSource.CancelAfter(_timeout);

        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, endpoint);
            using HttpResponseMessage response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                timeoutSource.Token);

            // Any HTTP status means TCP, DNS, TLS, and HTTP request/response succeeded.
            return new HttpsProbeResult(true, HttpsProbeFailure.None, response.StatusCode);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // This filter runs first, so a cancel by the caller is reported as Cancelled even if
            // the timeout also fired.
            return new HttpsProbeResult(false, HttpsProbeFailure.Cancelled);
        }
        catch (OperationCanceledException)
        {
            // This is reached only when the caller's token is not cancelled, so the linked timeout
            // caused it.
            return new HttpsProbeResult(false, HttpsProbeFailure.Timeout);
        }
        catch (HttpRequestException)
        {
            return new HttpsProbeResult(false, HttpsProbeFailure.Network);
        }
        catch (Exception)
        {
            return new HttpsProbeResult(false, HttpsProbeFailure.Unexpected);
        }
    }

    private static HttpClient CreateSharedHttpClient()
    {
        // Redirects are not followed, so a 3xx answer counts as reachable, and bounded connection
        // lifetimes let the shared pool pick up DNS changes.
        SocketsHttpHandler handler = new()
        {
            AllowAutoRedirect = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(5)
        };

        return new HttpClient(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }
}
