using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MITEVEX.Models.DTO.System;
using MITEVEX.WebService.Models;

namespace MITEVEX.Utilities;

/// <summary>
/// Shared HTTPS connectivity checker used by both diagnostics and system-health endpoints.
/// Checks public targets first, then the exchange-specific fallback.
/// Caches results at memory for 15 seconds.
/// </summary>
/// <remarks>
/// <para>
/// Constructs a checker wired with the canonical endpoint list
/// (<see cref="OnlineConnectivityEndpoints.All"/>), the production HTTP
/// probe (<see cref="HttpConnectivityProbe"/>), the default 15-second
/// cache duration, and the UTC clock.
/// </para>
/// </remarks>
internal sealed class HttpsConnectivityChecker
{
    internal static readonly TimeSpan DefaultCacheDuration = TimeSpan.FromSeconds(15);

    private readonly IReadOnlyList<ConnectivityEndpoint> _endpoints;
    private readonly IHttpsConnectivityProbe _probe;
    private readonly TimeSpan _cacheDuration;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Separate gates let public and exchange checks run at the same time. Each gate lets only one
    /// caller probe; callers queued behind it then find the fresh cache entry.
    /// </summary>
    private readonly SemaphoreSlim _publicSemaphore = new(1, 1);
    private readonly SemaphoreSlim _exchangeSemaphore = new(1, 1);
    private CheckCacheEntry? _publicCache;
    private CheckCacheEntry? _exchangeCache;

    public HttpsConnectivityChecker()
        : this(OnlineConnectivityEndpoints.All, new HttpConnectivityProbe(), DefaultCacheDuration, () => DateTimeOffset.UtcNow)
    {
    }

    internal HttpsConnectivityChecker(
        IReadOnlyList<ConnectivityEndpoint> endpoints,
        IHttpsConnectivityProbe probe,
        TimeSpan cacheDuration,
        Func<DateTimeOffset> utcNow)
    {
        _endpoints = endpoints;
        _probe = probe;
        _cacheDuration = cacheDuration;
        _utcNow = utcNow;
    }

    /// <summary>
    /// forceRefresh skips the cache read but still replaces the entry with the new result.
    /// </summary>
    public async Task<HttpsCheckResult> CheckPublicAsync(CancellationToken cancellationToken, bool forceRefresh = false)
    {
        // The wait sits outside the try so a cancelled wait never releases a slot it did not take.
        await _publicSemaphore.WaitAsync(cancellationToken);
        try
        {
            var now = _utcNow();
            if (!forceRefresh && _publicCache is not null && _publicCache.ExpiresAt > now)
            {
                // The `with` copy flags this response only; the stored result keeps FromCache
                // false.
                return _publicCache.Result with { FromCache = true };
            }

            var result = await CheckPublicWithoutCacheAsync(cancellationToken);
            // Expiry is taken from the clock after the probe finishes, so the 15 seconds run from
            // when the result is stored, not from when this caller arrived.
            _publicCache = new CheckCacheEntry("public", _utcNow().Add(_cacheDuration), result);
            return result;
        }
        finally
        {
            _publicSemaphore.Release();
        }
    }

    public async Task<HttpsCheckResult> CheckExchangeFallbackAsync(
        IReadOnlyList<ExchangeName> loadedExchangeNames,
        CancellationToken cancellationToken,
        bool forceRefresh = false)
    {
        // Filtering and the key need no shared state, so they are done before taking the gate.
        var applicableExchangeNames = GetApplicableExchangeNames(loadedExchangeNames);
        // The key is the distinct applicable exchanges' integer values joined in input order, e.g.
        // values 3 and 7 give "3|7". The same set in another order gives "7|3", a cache miss and a
        // fresh probe. An empty list gives an empty key.
        var cacheKey = string.Join('|', applicableExchangeNames.Select(x => ((int)x).ToString()));

        await _exchangeSemaphore.WaitAsync(cancellationToken);
        try
        {
            var now = _utcNow();
            if (!forceRefresh
                && _exchangeCache is not null
                && _exchangeCache.Key == cacheKey
                && _exchangeCache.ExpiresAt > now)
            {
                // A hit needs the same exchange set as the stored entry; any other set probes
                // again and overwrites the single slot.
                return _exchangeCache.Result with { FromCache = true };
            }

            var result = await CheckExchangeWithoutCacheAsync(applicableExchangeNames, cancellationToken);
            _exchangeCache = new CheckCacheEntry(cacheKey, _utcNow().Add(_cacheDuration), result);
            return result;
        }
        finally
        {
            _exchangeSemaphore.Release();
        }
    }

    internal List<ExchangeName> GetApplicableExchangeNames(IReadOnlyList<ExchangeName> loadedExchangeNames)
    {
        // Duplicates are dropped so each exchange is probed at most once.
        return loadedExchangeNames
            .Where(OnlineConnectivityEndpoints.IsExternallyReachableAccountType)
            .Distinct()
            .ToList();
    }

    private async Task<HttpsCheckResult> CheckPublicWithoutCacheAsync(CancellationToken cancellationToken)
    {
        // Order is 1-based among the public targets left after filtering. Because null endpoints
        // are filtered out, public targets never get NoEndpoint.
        var candidates = _endpoints
            .Where(x => x.IsPublic && x.HttpsEndpoint is not null)
            .Select((endpoint, index) => new HttpsTargetCandidate(
                index + 1,
                HttpsConnectivityTargetCategory.Public,
                null,
                endpoint.PingHost ?? endpoint.HttpsEndpoint!.Host,
                endpoint.HttpsEndpoint))
            .ToList();
        // Public targets are probed together; WhenAll keeps results in candidate order.
        var targetResults = await Task.WhenAll(candidates.Select(candidate => CheckTargetAsync(candidate, cancellationToken)).ToArray());
        var failures = targetResults
            .Where(x => x.Outcome != HttpsConnectivityTargetOutcome.Connected)
            .Select(DescribeFailure)
            .ToList();
        // One connected public target is enough for success. ExchangeName stays null because no
        // exchange is involved.
        return new HttpsCheckResult(
            targetResults.Any(x => x.Outcome == HttpsConnectivityTargetOutcome.Connected),
            null,
            failures,
            targetResults,
            _utcNow().UtcDateTime,
            false);
    }

    /// <summary>
    /// Runs a list of candidates sequentially and returns the combined
    /// <see cref="HttpsCheckResult"/>. <see cref="HttpsCheckResult.Success"/>
    /// is set as soon as any candidate produces an HTTP response; on the first
    /// success, the remaining candidates are recorded as
    /// <see cref="HttpsConnectivityTargetOutcome.Skipped"/> so the diagnostic
    /// shows the full candidate ordering. Failures collect one entry per
    /// candidate, in the form <c>"{Label}: {Outcome}"</c>.
    /// </summary>
    private async Task<HttpsCheckResult> CheckExchangeWithoutCacheAsync(
        IReadOnlyList<ExchangeName> applicableExchangeNames,
        CancellationToken cancellationToken)
    {
        var failures = new List<string>();
        var candidates = BuildExchangeCandidates(applicableExchangeNames);
        var targetResults = new List<HttpsConnectivityTargetResult>(candidates.Count);
        for (var i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            if (candidate.Endpoint is null)
            {
                targetResults.Add(ToTargetResult(candidate, HttpsConnectivityTargetOutcome.NoEndpoint, null));
                // This wording differs from the text DescribeFailure gives for NoEndpoint.
                failures.Add($"{candidate.Label}: no HTTPS connectivity endpoint configured");
                continue;
            }

            var result = await _probe.ProbeAsync(candidate.Endpoint, cancellationToken);
            var outcome = MapOutcome(result);
            targetResults.Add(ToTargetResult(candidate, outcome, result.HttpStatusCode));
            // Any HTTP response counts as reachable, whatever its status code.
            if (result.ResponseReceived)
            {
                // A successful connection to this candidate stops the probe; the remaining
                // candidates are documented as Skipped so the diagnostic makes the
                // ordering explicit even though their endpoints are not contacted.
                for (var j = i + 1; j < candidates.Count; j++)
                {
                    targetResults.Add(ToTargetResult(candidates[j], HttpsConnectivityTargetOutcome.Skipped, null));
                }

                return new HttpsCheckResult(
                    true,
                    candidate.ExchangeName,
                    failures,
                    targetResults,
                    _utcNow().UtcDateTime,
                    false);
            }

            // The failure text is the probe failure value as written by string interpolation.
            failures.Add($"{candidate.Label}: {result.Failure}");
        }

        // With no candidates this returns a failure with empty failure and target lists.
        return new HttpsCheckResult(false, null, failures, targetResults, _utcNow().UtcDateTime, false);
    }

    private async Task<HttpsConnectivityTargetResult> CheckTargetAsync(
        HttpsTargetCandidate candidate,
        CancellationToken cancellationToken)
    {
        if (candidate.Endpoint is null)
        {
            return ToTargetResult(candidate, HttpsConnectivityTargetOutcome.NoEndpoint, null);
        }

        var result = await _probe.ProbeAsync(candidate.Endpoint, cancellationToken);
        return ToTargetResult(candidate, MapOutcome(result), result.HttpStatusCode);
    }

    private List<HttpsTargetCandidate> BuildExchangeCandidates(IReadOnlyList<ExchangeName> applicableExchangeNames)
    {
        var candidates = new List<HttpsTargetCandidate>();
        foreach (var exchangeName in applicableExchangeNames)
        {
            // Only the first endpoint listed for an exchange is used. An exchange with none still
            // gets a row, which is then reported as NoEndpoint without being probed.
            var endpoint = _endpoints.FirstOrDefault(x => x.ExchangeName == exchangeName);
            // Order is 1-based in the order of the applicable exchanges.
            candidates.Add(new HttpsTargetCandidate(
                candidates.Count + 1,
                HttpsConnectivityTargetCategory.Exchange,
                exchangeName,
                exchangeName.ToString(),
                endpoint?.HttpsEndpoint));
        }

        return candidates;
    }

    /// <summary>
    /// Formats a target result into the
    /// <c>"{Label}: &lt;Outcome&gt;"</c> failure string used by the API
    /// payload.
    /// </summary>
    private static string DescribeFailure(HttpsConnectivityTargetResult result)
    {
        // Only non-connected outcomes reach this method. Skipped does not occur for public
        // targets, so it would fall into Unexpected.
        return result.Outcome switch
        {
            HttpsConnectivityTargetOutcome.Timeout => $"{result.Label}: Timeout",
            HttpsConnectivityTargetOutcome.Network => $"{result.Label}: Network",
            HttpsConnectivityTargetOutcome.Cancelled => $"{result.Label}: Cancelled",
            HttpsConnectivityTargetOutcome.NoEndpoint => $"{result.Label}: no HTTPS endpoint configured",
            _ => $"{result.Label}: Unexpected"
        };
    }

    private static HttpsConnectivityTargetResult ToTargetResult(
        HttpsTargetCandidate candidate,
        HttpsConnectivityTargetOutcome outcome,
        System.Net.HttpStatusCode? httpStatusCode) =>
        new(candidate.Order, candidate.Category, candidate.ExchangeName, candidate.Label, candidate.Endpoint, outcome, httpStatusCode);

    /// <summary>
    /// Translates an internal <see cref="HttpsProbeResult"/> into the
    /// serialised <see cref="HttpsConnectivityTargetOutcome"/> the public
    /// API exposes.
    /// </summary>
    private static HttpsConnectivityTargetOutcome MapOutcome(HttpsProbeResult result)
    {
        // A received response wins over any failure value the probe also set.
        if (result.ResponseReceived)
        {
            return HttpsConnectivityTargetOutcome.Connected;
        }

        return result.Failure switch
        {
            HttpsProbeFailure.Timeout => HttpsConnectivityTargetOutcome.Timeout,
            HttpsProbeFailure.Network => HttpsConnectivityTargetOutcome.Network,
            HttpsProbeFailure.Cancelled => HttpsConnectivityTargetOutcome.Cancelled,
            _ => HttpsConnectivityTargetOutcome.Unexpected
        };
    }

    /// <summary>
    /// One row in the connectivity-probe ordering, used for both the public
    /// targets and the exchange candidates built by
    /// <see cref="BuildExchangeCandidates"/>.
    /// </summary>
    private sealed record HttpsTargetCandidate(
        int Order,
        HttpsConnectivityTargetCategory Category,
        ExchangeName? ExchangeName,
        string Label,
        System.Uri? Endpoint);

    /// <summary>
    /// Single-entry TTL cache slot. Keyed by a short string (<c>"public"</c>
    /// or a <c>|</c>-joined list of exchange ids) and stamped with an
    /// expiry timestamp.
    /// </summary>
    private sealed record CheckCacheEntry(string Key, DateTimeOffset ExpiresAt, HttpsCheckResult Result);
}
