using System.Text.Json;

using Microsoft.Extensions.Logging;

namespace LicenseSystem.NetAPI;

public sealed partial class LicenseLeaseCoordinator
{
    /// <summary>
    /// Reads the shared lease state. A missing file is a new, empty state. A file that can't be
    /// opened fails the read; so does one that can't be parsed, unless the caller holds the lease
    /// lock to rewrite the state (acquireLock): then it starts again from a new state, which the
    /// caller writes back.
    /// </summary>
    private bool TryReadState(out LicenseLeaseState state, bool acquireLock)
    {
        state = new LicenseLeaseState();
        if (!File.Exists(_statePath))
        {
            return true;
        }

        try
        {
            // The writers replace the file by rename, so a shared read sees a whole file.
            using var stream = new FileStream(
                _statePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            state = JsonSerializer.Deserialize<LicenseLeaseState>(stream) ?? new LicenseLeaseState();
            return true;
        }
        catch (FileNotFoundException)
        {
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning(exception, "Could not read the shared license lease state");
            state = new LicenseLeaseState();
            return acquireLock && exception is JsonException;
        }
    }
}
