/*
 * Runs one connectivity round and returns every check it used together with the state-machine
 * transition. The public HTTPS check always runs. The exchange fallback runs only when ICMP or
 * public HTTPS failed. If nothing was reachable and a cached result took part, both checks run
 * again with the flag set to true. This repeat happens only while the state machine has not yet
 * reached its offline publish threshold. The resolved reachability then goes to the shared state
 * machine, whose counters persist across rounds.
 */
using MITEVEX.WebService.Models;

namespace MITEVEX.Utilities;

internal sealed record OnlineConnectivityRoundResult(
    OnlineConnectivityTransition Transition,
    HttpsCheckResult PublicHttps,
    bool ExchangeFallbackRequired,
    HttpsCheckResult ExchangeFallback);

/// <summary>
/// Runs one online-connectivity round. It does not sleep or schedule; this type codifies
/// ICMP → HTTPS → state, rechecking without cache when cached results report everything unreachable.
/// </summary>
internal sealed class OnlineConnectivityCoordinator
{
    private readonly HttpsConnectivityChecker _httpsChecker;
    private readonly OnlineConnectivityStateMachine _stateMachine;
    public OnlineConnectivityCoordinator(HttpsConnectivityChecker httpsChecker, OnlineConnectivityStateMachine stateMachine)
    {
        _httpsChecker = httpsChecker;
        _stateMachine = stateMachine;
    }

    public async Task<OnlineConnectivityRoundResult> EvaluateAsync(
        bool icmpReachable,
        IReadOnlyList<ExchangeName> loadedExchangeNames,
        bool connectionIsVolatile,
        CancellationToken cancellationToken)
    {
        HttpsCheckResult publicHttps = await _httpsChecker.CheckPublicAsync(cancellationToken, false);
        // The exchange fallback is needed whenever either primary signal failed. Example: ICMP up
        // but public HTTPS down still runs the fallback.
        bool exchangeFallbackRequired = !icmpReachable || !publicHttps.Reachable;
        HttpsCheckResult exchangeFallback = exchangeFallbackRequired
            ? await _httpsChecker.CheckExchangeFallbackAsync(loadedExchangeNames, cancellationToken, false)
            : HttpsCheckResult.NotRun;

        bool nothingReachable = !icmpReachable && !publicHttps.Reachable && !exchangeFallback.Reachable;
        bool usedCachedResult = publicHttps.FromCache || exchangeFallback.FromCache;
        // A cached negative could wrongly advance the offline counter, so all-unreachable rounds
        // built on cache are checked again. After the threshold is reached, offline rounds keep
        // their first results.
        if (nothingReachable && usedCachedResult && !_stateMachine.OfflinePublishThresholdReached)
        {
            publicHttps = await _httpsChecker.CheckPublicAsync(cancellationToken, true);
            exchangeFallbackRequired = !icmpReachable || !publicHttps.Reachable;
            exchangeFallback = exchangeFallbackRequired
                ? await _httpsChecker.CheckExchangeFallbackAsync(loadedExchangeNames, cancellationToken, true)
                : HttpsCheckResult.NotRun;
        }

        OnlineConnectivityTransition transition = _stateMachine.Evaluate(
            icmpReachable,
            publicHttps.Reachable,
            exchangeFallback.Reachable,
            connectionIsVolatile);

        // ExchangeFallbackRequired and ExchangeFallback come from the final pass, so they describe
        // the recheck when one ran.
        return new OnlineConnectivityRoundResult(transition, publicHttps, exchangeFallbackRequired, exchangeFallback);
    }
}
