/*
 * Supplies the base key cache with the public keys of this instance's clients, fetched through an
 * injected delegate, and reports refresh failures to a logger.
 */
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.NewDelhi.Authentication;

public class NewDelhiClientPublicKeyCache : ApiKeyCacheBase
{
    private readonly Func<Task<List<NewDelhiClientPublicKey>?>> _fetchPublicKeys;
    private readonly ILogger _logger;

    internal NewDelhiClientPublicKeyCache(Func<Task<List<NewDelhiClientPublicKey>?>> fetchPublicKeys,
                                          ILogger logger, TimeProvider timeProvider) : base(timeProvider)
    {
        _fetchPublicKeys = fetchPublicKeys;
        _logger = logger;
    }

    /// <summary>
    /// Select is deferred, so a null entry throws only when the base class enumerates the result,
    /// not when this task completes.
    /// </summary>
    protected override async Task<IEnumerable<string>> FetchPublicKeysAsync() =>
        (await _fetchPublicKeys() ?? throw new InvalidOperationException("Could not retrieve this instance's client keys."))
            .Select(key => key?.PublicKey ?? throw new InvalidDataException("The client key response contains a missing public key."));

    protected override Task LogRefreshFailureAsync(Exception exception) => _logger.Error(exception);
}
