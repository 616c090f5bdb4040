using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Map.Domain.Interfaces;

/// <summary>
/// Provides profile line data for rendering as vector overlays on the map.
/// Implementations fetch from the Profiles feature repository and map coordinates
/// to the map's SRID. The map layer listens for invalidation to redraw when
/// profile lines are added, removed, or edited.
/// </summary>
public interface IProfileDrawingPort
{
    /// <summary>All profile lines, with all sequences attached and point coordinates in the map SRID.</summary>
    Task<IReadOnlyList<ProfileLine>> GetProfileLinesAsync(CancellationToken ct = default);

    /// <summary>
    /// Creates a new profile from the supplied points (header coordinates in — the port
    /// does the header-SRID → map-SRID conversion). Sequence PK 0 = new. Returns the new
    /// profile_uid, or a fail Result. Raises <see cref="ProfileLinesInvalidated"/> on
    /// success.
    /// </summary>
    Task<Result<long>> CreateProfileAsync(
        ProfileCreationRequest request,
        IReadOnlyList<ProfilePoint> points,
        CancellationToken ct = default);

    /// <summary>
    /// Raised after a profile create/update/delete commits so the map can redraw.
    /// </summary>
    event Action? ProfileLinesInvalidated;
}
