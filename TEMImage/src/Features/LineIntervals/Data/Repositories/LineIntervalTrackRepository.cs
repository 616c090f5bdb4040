using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;

namespace TEMImage.Features.LineIntervals.Data.Repositories;

/// <summary>
/// Построение трека проекта из RawDataTable.
/// Точки без GPS-времени в трек не попадают.
/// Дубликаты одного замера схлопываются: из группы сохраняется одна точка —
/// с максимальным TransmitterMoment (при равенстве — более ранняя по GPS-времени,
/// затем по RawDataId). Итоговый трек упорядочен по GPS-времени и RawDataId.
/// </summary>
public sealed class LineIntervalTrackRepository : ILineIntervalTrackRepository
{
    private readonly IDatabaseService _db;

    public LineIntervalTrackRepository(IDatabaseService db)
    {
        _db = db;
    }

    /// <summary>
    /// Returns an empty list when the project has no rows with GPS time. Points are ordered by GPS
    /// time, then RawDataId, so equal times stay in a fixed order.
    /// </summary>
    public async Task<IReadOnlyList<TrackPoint>> GetProjectTrackAsync(
        long projectId, CancellationToken ct = default)
    {
        // Filtering, grouping and ordering happen in memory after this load.
        var rows = await _db.Query<RawDataTable>()
            .Where(s => s.ProjectId == projectId)
            .Select(s => new
            {
                s.RawDataId, s.FileId, s.GlobalProfileCoordinate,
                s.GpsTime, s.UtmX, s.UtmY, s.GpsLatitude, s.GpsLongitude,
                s.UtmTime, s.GpsSpeed, s.TransmitterMoment
            })
            .ToListAsync(ct);

        // Дубликаты одного и того же замера. Если у точки есть ненулевая
        // глобальная координата профиля — группируем по файлу и этой
        // координате. Если её нет — группируем по файлу, GPS-времени
        // и координатам УТМ. Из группы берём точку с максимальным моментом.
        return rows
            .Where(s => s.GpsTime != default)
            .GroupBy(s => RawTrackKey.For(s.FileId, s.GlobalProfileCoordinate, s.GpsTime, s.UtmX, s.UtmY))
            .Select(g => g.OrderByDescending(s => s.TransmitterMoment)
                .ThenBy(s => s.GpsTime).ThenBy(s => s.RawDataId).First())
            .OrderBy(s => s.GpsTime).ThenBy(s => s.RawDataId)
            .Select(s => new TrackPoint(s.UtmX, s.UtmY, s.GpsTime)
            {
                RawLat = s.GpsLatitude,
                RawLon = s.GpsLongitude,
                CenterTime = s.UtmTime == default ? s.GpsTime : s.UtmTime,
                Speed = s.GpsSpeed
            })
            .ToList();
    }

    /// <summary>
    /// Record-struct equality compares every field, and doubles must match exactly. Keys from the
    /// two branches never collide, because one always has a nonzero coordinate and the other has
    /// zero.
    /// </summary>
    private readonly record struct RawTrackKey(
        long FileId, double GlobalProfileCoordinate, DateTime GpsTime, double UtmX, double UtmY)
    {
        public static RawTrackKey For(
            long fileId,
            double globalProfileCoordinate,
            DateTime gpsTime,
            double utmX,
            double utmY)
        {
            // Any nonzero coordinate, however small, selects the profile key. NaN fails the
            // comparison, so it falls back to the time-and-UTM key.
            if (Math.Abs(globalProfileCoordinate) > double.Epsilon)
                return new RawTrackKey(fileId, globalProfileCoordinate, default, 0.0, 0.0);
            return new RawTrackKey(fileId, 0.0, gpsTime, utmX, utmY);
        }
    }
}
