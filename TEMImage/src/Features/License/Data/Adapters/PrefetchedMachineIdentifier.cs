using LicenseSystem.NetAPI.MachineInfo;

namespace TEMImage.Features.License.Data.Adapters;

/// <summary>
/// Machine identifier whose value is resolved ahead of time so the license client can take it
/// synchronously.
/// </summary>
public sealed class PrefetchedMachineIdentifier : IMachineIdentifier
{
    private readonly System.Threading.Tasks.Task<string> _identifier;

    /// <summary>
    /// Resolves the identifier the same way the license library's default identifier does,
    /// starting the work at construction so it is done before the license client needs it.
    /// </summary>
    public PrefetchedMachineIdentifier()
        : this(new DefaultMachineId("|"))
    {
    }

    internal PrefetchedMachineIdentifier(IMachineIdentifier source)
    {
        // Task.Run starts the lookup on the thread pool right away. Any exception is held until
        // the first GetIdentifier call.
        _identifier = System.Threading.Tasks.Task.Run<string>(source.GetIdentifier);
    }

    /// <summary>
    /// This blocks until the lookup finishes and rethrows the original exception if it failed.
    /// Later calls return the cached value without doing the work again.
    /// </summary>
    public string GetIdentifier() => _identifier.GetAwaiter().GetResult();
}
