namespace MITEVEX.Models.DTO.System;

/// <summary>
/// Result of probing one HTTPS target; the view models' names are aliases.
/// </summary>
public enum HttpsConnectivityTargetOutcome
{
    Skipped = 0,
    Connected = 1,
    Timeout = 2,
    Network = 3,
    Cancelled = 4,
    Unexpected = 5,
    NoEndpoint = 6,
    Reachable = Connected,
    Success = Connected,
    NetworkFailure = Network,
    UnexpectedFailure = Unexpected,
    MissingEndpoint = NoEndpoint,
    NotConfigured = NoEndpoint,
}
