/*
 * Converts profile-list rows to and from domain entries, and offers reads, inserts, upserts
 * matched by name, deletes, single-field updates and change subscriptions through the shared
 * database service. Each data method checks the connection first. When it is down, the method
 * returns an empty list, null, 0 or false without querying. Multi-row writes run inside one
 * transaction tagged with the write source. The private mappers convert GPS points in both
 * directions between the domain and stored record shapes. Subscribing registers a callback under a
 * fixed source name and returns a handle whose disposal unregisters that same callback.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.ProfilePlot.Domain.Entities;
using TEMImage.Features.ProfilePlot.Domain.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Database.Types;
using DomainGps = TEMImage.Features.ProfilePlot.Domain.ValueObjects.ProfileGpsPoint;
using SqliteGps = TEMImage.Shared.Database.Types.ProfileGpsPointData;

namespace TEMImage.Features.ProfilePlot.Data.Repositories;

public sealed class ProfileListRepository : IProfileListRepository
{
    /// <summary>
    /// Used both to subscribe and to unsubscribe, so the two calls must pass the same value for
    /// unregistering to match the registration.
    /// </summary>
    private const string ChangeSubscriberSource = "ProfileList";
    /// <summary>
    /// Tag passed to every transaction this repository opens.
    /// </summary>
    private const string WriteSource = "ProfileListWrite";
    private readonly IDatabaseService _db;
    private readonly ILogger<ProfileListRepository> _logger;

    public ProfileListRepository(
        IDatabaseService db,
        ILogger<ProfileListRepository> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<IReadOnlyList<ProfileListEntry>> GetAllAsync()
    {
        // A disconnected database yields an empty list, so callers cannot tell "no connection"
        // apart from "no profiles".
        if (!_db.IsConnected) return [];

        return await _db.Query<ProfileListTable>()
            .OrderBy(p => p.SortOrder)
            .Select(t => ToDomain(t))
            .ToListAsync();
    }

    public async Task<ProfileListEntry?> GetByIdAsync(long id)
    {
        if (!_db.IsConnected) return null;

        var row = await _db.Query<ProfileListTable>()
            .FirstOrDefaultAsync(p => p.Id == id);

        return row == null ? null : ToDomain(row);
    }

    public async Task<ProfileListEntry?> GetByNameAsync(string profileName)
    {
        if (!_db.IsConnected) return null;

        var row = await _db.Query<ProfileListTable>()
            .FirstOrDefaultAsync(p => p.ProfileName == profileName);

        return row == null ? null : ToDomain(row);
    }

    /// <summary>
    /// Returns 0 when disconnected or when the insert throws, so callers should treat 0 as "no id"
    /// rather than a real row.
    /// </summary>
    public async Task<long> CreateAsync(ProfileListEntry entry)
    {
        if (!_db.IsConnected) return 0;

        try
        {
            return await _db.InsertAndReturnRowIdAsync(ToTable(entry));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not insert a profile for inversion run {InversionRunId}",
                entry.InversionRunId);
            return 0;
        }
    }

    public async Task<bool> UpsertAsync(IEnumerable<ProfileListEntry> entries)
    {
        if (!_db.IsConnected) return false;

        // A null sequence is treated as empty and is materialized once, so it is not enumerated
        // again inside the transaction.
        var allEntries = entries?.ToList() ?? [];
        // Nothing to write counts as success, not failure.
        if (allEntries.Count == 0) return true;

        try
        {
            // All inserts and updates share one transaction. An exception anywhere is logged below
            // and reported as false.
            await _db.InTransactionAsync(WriteSource, async db =>
            {
                foreach (var entry in allEntries)
                {
                    // Entries are matched by ProfileName, not by Id. A name already stored updates
                    // that row, and a new name inserts a row.
                    var existing = await db.Query<ProfileListTable>()
                        .FirstOrDefaultAsync(p => p.ProfileName == entry.ProfileName);
                    if (existing == null)
                    {
                        await db.InsertAsync(ToTable(entry));
                    }
                    else
                    {
                        // Targets the existing row's Id. SortOrder and LineColorArgb are not in
                        // the field set written here.
                        await db.UpdateAsync<ProfileListTable>(
                            p => p.Id == existing.Id,
                            new
                            {
                                InversionRunId = entry.InversionRunId,
                                ProfileName    = entry.ProfileName,
                                NModels        = entry.NModels,
                                NLayers        = entry.NLayers,
                                ProfileData    = entry.ProfileData,
                                GpsPoints      = entry.GpsPoints.Select(ToData).ToList(),
                            });
                    }
                }
            });
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not upsert {Count} profiles", allEntries.Count);
            return false;
        }
    }

    public async Task<int> DeleteByNameAsync(string profileName)
    {
        if (!_db.IsConnected) return 0;

        // Returns the number of rows removed. Zero means no profile had exactly that name.
        return await _db.DeleteAsync<ProfileListTable>(p => p.ProfileName == profileName);
    }

    public async Task<int> DeleteByIdAsync(long profileId)
    {
        if (!_db.IsConnected) return 0;

        return await _db.DeleteAsync<ProfileListTable>(p => p.Id == profileId);
    }

    /// <summary>
    /// Returns only the ids whose delete removed a row. For example, with [5, 9, 5], where only 5
    /// exists, the result is [5], because the second delete of 5 affects no rows.
    /// </summary>
    public async Task<IReadOnlyList<long>> DeleteByIdsAsync(IReadOnlyList<long> profileIds)
    {
        if (!_db.IsConnected || profileIds.Count == 0) return [];

        // Capacity is sized for the best case, where every id is deleted.
        List<long> deleted = new(profileIds.Count);
        await _db.InTransactionAsync(WriteSource, async db =>
        {
            foreach (var profileId in profileIds)
            {
                var rows = await db.DeleteAsync<ProfileListTable>(p => p.Id == profileId);
                if (rows > 0) deleted.Add(profileId);
            }
        });

        return deleted;
    }

    /// <summary>
    /// Replaces the whole stored GPS list for the profile. Returns false if no row has that id.
    /// </summary>
    public async Task<bool> UpdateGpsPointsAsync(
        long profileId, IReadOnlyList<DomainGps> gpsPoints)
    {
        if (!_db.IsConnected) return false;

        var rows = await _db.UpdateAsync<ProfileListTable>(
            p => p.Id == profileId,
            new
            {
                GpsPoints = gpsPoints.Select(ToData).ToList(),
            });
        return rows > 0;
    }

    /// <summary>
    /// Writes the profile JSON and its model and layer counts together, so they stay consistent
    /// with each other.
    /// </summary>
    public async Task<bool> UpdateProfileDataAsync(
        long profileId, string profileDataJson, int nModels, int nLayers)
    {
        if (!_db.IsConnected) return false;

        var rows = await _db.UpdateAsync<ProfileListTable>(
            p => p.Id == profileId,
            new
            {
                ProfileData = profileDataJson,
                NModels     = nModels,
                NLayers     = nLayers,
            });
        return rows > 0;
    }

    /// <summary>
    /// Blank names are rejected. Otherwise the trimmed name is checked and stored, so "  Line A "
    /// becomes "Line A".
    /// </summary>
    public async Task<bool> RenameAsync(long profileId, string profileName)
    {
        if (!_db.IsConnected || string.IsNullOrWhiteSpace(profileName)) return false;

        string trimmedName = profileName.Trim();
        var duplicate = await _db.Query<ProfileListTable>()
            .FirstOrDefaultAsync(p => p.ProfileName == trimmedName);
        // The rename is refused only if a different row already uses the name. Renaming a profile
        // to its own current name passes.
        if (duplicate != null && duplicate.Id != profileId) return false;

        var rows = await _db.UpdateAsync<ProfileListTable>(
            p => p.Id == profileId,
            new { ProfileName = trimmedName });
        return rows > 0;
    }

    public async Task<bool> SetLineColorAsync(long profileId, int? colorArgb)
    {
        if (!_db.IsConnected) return false;

        var rows = await _db.UpdateAsync<ProfileListTable>(
            p => p.Id == profileId,
            new { LineColorArgb = colorArgb });
        return rows > 0;
    }

    /// <summary>
    /// Throws on a null callback. Unlike the data methods, it does not check the connection.
    /// </summary>
    public IDisposable Subscribe(Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);

        _db.SubscribeToChanges<ProfileListTable>(
            ChangeSubscriberSource,
            callback,
            SubscriptionPriority.Default);

        return new DatabaseSubscription(_db, callback);
    }

    /// <summary>
    /// Maps every stored column, including SortOrder and LineColorArgb, into the domain entry.
    /// </summary>
    private static ProfileListEntry ToDomain(ProfileListTable row) => new(
        id: row.Id,
        inversionRunId: row.InversionRunId,
        profileName: row.ProfileName,
        nModels: row.NModels,
        nLayers: row.NLayers,
        profileData: row.ProfileData,
        gpsPoints: row.GpsPoints.Select(ToDomain).ToList(),
        sortOrder: row.SortOrder,
        lineColorArgb: row.LineColorArgb);

    private static DomainGps ToDomain(SqliteGps point) => new(
        Distance: point.Distance,
        Latitude: point.Latitude,
        Longitude: point.Longitude,
        UtmX: point.UtmX,
        UtmY: point.UtmY,
        Elevation: point.Elevation);

    private static SqliteGps ToData(DomainGps point) => new(
        Distance: point.Distance,
        Latitude: point.Latitude,
        Longitude: point.Longitude,
        UtmX: point.UtmX,
        UtmY: point.UtmY,
        Elevation: point.Elevation);

    /// <summary>
    /// LineColorArgb is not copied, so inserted rows keep whatever value the table type initializes
    /// it with.
    /// </summary>
    private static ProfileListTable ToTable(ProfileListEntry entry) => new()
    {
        Id = entry.Id,
        InversionRunId = entry.InversionRunId,
        ProfileName = entry.ProfileName,
        NModels = entry.NModels,
        NLayers = entry.NLayers,
        ProfileData = entry.ProfileData,
        GpsPoints = entry.GpsPoints.Select(ToData).ToList(),
        SortOrder = entry.SortOrder,
    };

    /// <summary>
    /// Handle returned by Subscribe. Disposing it removes the callback from change notifications.
    /// </summary>
    private sealed class DatabaseSubscription : IDisposable
    {
        private readonly IDatabaseService _db;
        private readonly Action _callback;
        /// <summary>
        /// Set to 1 on the first Dispose.
        /// </summary>
        private int _disposed;

        public DatabaseSubscription(IDatabaseService db, Action callback)
        {
            _db = db;
            _callback = callback;
        }

        public void Dispose()
        {
            // The atomic swap ensures that repeated or concurrent Dispose calls unregister only
            // once.
            if (Interlocked.Exchange(ref _disposed, 1) == 1) return;

            _db.UnsubscribeToChanges<ProfileListTable>(ChangeSubscriberSource, _callback);
        }
    }
}
