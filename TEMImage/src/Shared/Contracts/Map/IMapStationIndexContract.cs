namespace TEMImage.Shared.Contracts.Map;

/// <summary>
/// Maps each station number to its station row id and line row id.
/// </summary>
public interface IMapStationIndexContract
{
    Task<IReadOnlyList<(int StationNumber, int StationUid, int LineUid)>> GetStationIndexMappingsAsync(
        int projectUid, CancellationToken ct = default);
}
