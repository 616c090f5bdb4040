using System.Text;

namespace LicenseSystem.NetAPI.EndPoints;

/// <summary>
/// Reaches the licence server over HTTP. Its base address is a setting: given to the constructor,
/// or else read from the LICENSESYSTEM_SERVER_URL environment variable.
/// </summary>
public sealed class HttpEndPoint : IEndPoint
{
    public const string ServerUrlVariable = "LICENSESYSTEM_SERVER_URL";

    // One client for every end point, so sockets are reused; each request sets its own timeout.
    private static readonly HttpClient Client = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly Uri? _baseAddress;

    public HttpEndPoint()
        : this(Environment.GetEnvironmentVariable(ServerUrlVariable))
    {
    }

    public HttpEndPoint(string? baseAddress)
    {
        _baseAddress = string.IsNullOrWhiteSpace(baseAddress)
                           ? null
                           : new Uri(baseAddress.TrimEnd('/') + "/", UriKind.Absolute);
    }

    public async Task<EndPointResponse> PostAsync(string route, string jsonBody, TimeSpan timeout, CancellationToken ct)
    {
        if (_baseAddress is null)
        {
            throw new HttpRequestException($"No license server address is set ({ServerUrlVariable}).");
        }

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutSource.CancelAfter(timeout);
        using var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        using var response = await Client.PostAsync(new Uri(_baseAddress, route), content, timeoutSource.Token);
        var body = await response.Content.ReadAsStringAsync(timeoutSource.Token);
        return new EndPointResponse((int)response.StatusCode, body);
    }
}
