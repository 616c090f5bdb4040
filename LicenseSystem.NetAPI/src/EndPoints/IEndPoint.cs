namespace LicenseSystem.NetAPI.EndPoints;

/// <summary>
/// The status code and body the licence server answered with.
/// </summary>
public sealed record EndPointResponse(int StatusCode, string Body)
{
    public bool IsSuccess => StatusCode is >= 200 and < 300;
}

/// <summary>
/// Where the licence client sends its requests.
/// </summary>
public interface IEndPoint
{
    /// <summary>
    /// Posts a JSON body to a route of the licence server. Throws HttpRequestException when the
    /// server can't be reached and OperationCanceledException on cancellation or timeout.
    /// </summary>
    Task<EndPointResponse> PostAsync(string route, string jsonBody, TimeSpan timeout, CancellationToken ct);
}
