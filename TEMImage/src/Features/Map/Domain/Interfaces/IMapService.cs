using System.Collections.Generic;
using System.Threading.Tasks;

namespace TEMImage.Features.Map.Domain.Interfaces;

public interface IMapService
{
    /// <summary>
    /// Each tuple maps a station number to its station row id and line row id.
    /// </summary>
    Task<IReadOnlyList<(int StationNumber, int StationUid, int LineUid)>>
        GetStationIndexMappingsAsync(int projectUid, CancellationToken ct = default);
}
