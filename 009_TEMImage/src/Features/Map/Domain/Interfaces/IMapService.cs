using System.Collections.Generic;
using System.Threading.Tasks;

namespace TEMImage.Features.Map.Domain.Interfaces;

public interface IMapService
{
    /// <summary>
    /// Each tuple maps a station index to its mean and noisy stack indices.
    /// </summary>
    Task<IReadOnlyList<(int StationIndex, int Mean, int Noisy)>>
        GetStationIndexMappingsAsync(int projectUid, CancellationToken ct = default);
}
