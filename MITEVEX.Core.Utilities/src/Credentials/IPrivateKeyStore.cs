namespace MITEVEX.Core.Utilities.Credentials;

/// <summary>
/// Runtime-owned backend for randomly generated credentials that have no external provisioning
/// location.
/// </summary>
public interface IPrivateKeyStore {
    /// <summary>
    /// Returns null when nothing is stored under the name.
    /// </summary>
    Task<T?> LoadAsync<T>(string name,
        CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// Use the returned value, not the argument, because an existing credential takes precedence.
    /// </summary>
    Task<T> CreateIfAbsentAsync<T>(string name, T credential,
        CancellationToken cancellationToken = default) where T : class;
}
