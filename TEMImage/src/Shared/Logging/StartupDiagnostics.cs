using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace TEMImage.Shared.Logging;

/// <summary>
/// Collects problems which happen while the application starts, to report them once logging is up.
/// </summary>
/// <remarks>
/// Registration runs in constructors inside <c>ConfigureServices</c>, which are resolved while the
/// logging framework is still being built. Logging anything through such a logger, even a warning,
/// leads to its messages being dropped. The problems are queued instead and reported as soon as a
/// single logger has been created.
/// </remarks>
public static class StartupDiagnostics
{
    /// <summary>
    /// Concurrent because features may be registered from several threads before logging exists.
    /// </summary>
    private static readonly ConcurrentQueue<(Type FeatureType, Exception Exception)> _featureRegistrationFailures = new();

    /// <summary>
    /// Records a feature that could not be registered into the application.
    /// </summary>
    public static void ReportFeatureRegistrationFailure(Type featureType, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(featureType);
        ArgumentNullException.ThrowIfNull(exception);

        _featureRegistrationFailures.Enqueue((featureType, exception));
    }

    /// <summary>
    /// Returns and clears the queued feature registration failures.
    /// </summary>
    /// <returns>The failures, in the order they were reported.</returns>
    public static (Type FeatureType, Exception Exception)[] DrainFeatureRegistrationFailures()
    {
        // Avoids allocating a list in the usual case of no failures.
        if (_featureRegistrationFailures.IsEmpty)
            return [];

        var drained = new List<(Type FeatureType, Exception Exception)>();
        // Dequeues until empty, so failures reported during the drain are also returned and a
        // second drain returns none.
        while (_featureRegistrationFailures.TryDequeue(out var failure))
            drained.Add(failure);

        return [.. drained];
    }
}
