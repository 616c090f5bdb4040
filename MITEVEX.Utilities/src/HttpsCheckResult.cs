/*
 * Holds the outcome of one HTTPS connectivity check; NotRun is the empty outcome used when no
 * check ran.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using MITEVEX.Models.DTO.System;

namespace MITEVEX.Utilities;

internal sealed record HttpsCheckResult(
    bool Reachable,
    MITEVEX.WebService.Models.ExchangeName? ExchangeName,
    IReadOnlyList<string> Failures,
    IReadOnlyList<HttpsConnectivityTargetResult> Targets,
    DateTime? EvidenceAtUtc,
    bool FromCache = false)
{
    /// <summary>
    /// Its lists are empty rather than null, so callers can read Failures and Targets without null
    /// checks.
    /// </summary>
    public static HttpsCheckResult NotRun { get; } = new(false, null, Array.Empty<string>(), Array.Empty<HttpsConnectivityTargetResult>(), null);
}
