namespace MITEVEX.WebService.Models;

/// <summary>
/// A host the online monitor checks: PingHost by ICMP and, when given, HttpsEndpoint by HTTPS.
/// Endpoints of no exchange (ExchangeName.NotSpecified) count as public.
/// </summary>
public class ConnectivityEndpoint
{
    public ConnectivityEndpoint(string? pingHost) : this(pingHost, ExchangeName.NotSpecified, null) { }

    public ConnectivityEndpoint(string? pingHost, ExchangeName exchangeName, Uri? httpsEndpoint)
    {
        PingHost = pingHost;
        ExchangeName = exchangeName;
        HttpsEndpoint = httpsEndpoint;
    }

    public string? PingHost { get; }
    public ExchangeName ExchangeName { get; }
    public Uri? HttpsEndpoint { get; }
    public bool IsPublic => ExchangeName == ExchangeName.NotSpecified;
}
