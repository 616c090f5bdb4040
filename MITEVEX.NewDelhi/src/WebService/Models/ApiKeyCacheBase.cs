namespace MITEVEX.WebService.Models
{
    /// <summary>
    /// Keeps the public keys allowed to sign API requests. The list is fetched again once it is
    /// older than RefreshInterval, and an unknown key fetches it early, at most once per
    /// MissRefreshInterval, so a key registered meanwhile is found. A failed fetch keeps the
    /// previous list.
    /// </summary>
    public abstract class ApiKeyCacheBase : IApiKeyCache
    {
        public static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);
        public static readonly TimeSpan MissRefreshInterval = TimeSpan.FromSeconds(30);

        private readonly TimeProvider _timeProvider;
        private readonly SemaphoreSlim _refreshLock = new(1, 1);
        private HashSet<string> _keys = new(StringComparer.Ordinal);
        private DateTimeOffset? _lastRefresh;

        protected ApiKeyCacheBase(TimeProvider timeProvider)
        {
            _timeProvider = timeProvider;
        }

        protected abstract Task<IEnumerable<string>> FetchPublicKeysAsync();

        protected abstract Task LogRefreshFailureAsync(Exception exception);

        public Task Initialize() => RefreshIfOlderThan(TimeSpan.Zero);

        public async Task<bool> VerifyPublicKeyAsync(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return false;
            }

            await RefreshIfOlderThan(RefreshInterval);
            if (!_keys.Contains(key))
            {
                await RefreshIfOlderThan(MissRefreshInterval);
            }

            return _keys.Contains(key);
        }

        private async Task RefreshIfOlderThan(TimeSpan age)
        {
            await _refreshLock.WaitAsync();
            try
            {
                var now = _timeProvider.GetUtcNow();
                if (_lastRefresh is { } last && now - last < age)
                {
                    return;
                }

                // Set before the fetch, so a failing web service is asked again only after the
                // interval.
                _lastRefresh = now;
                _keys = (await FetchPublicKeysAsync()).ToHashSet(StringComparer.Ordinal);
            }
            catch (Exception exception)
            {
                await LogRefreshFailureAsync(exception);
            }
            finally
            {
                _refreshLock.Release();
            }
        }
    }
}
