namespace TEMImage.Shared.Contracts.Map;

/// <summary>
/// Maps each station row id to its line and station numbers.
/// </summary>
public interface IMapStationIndexContract
{
    Task<IReadOnlyList<(int Id, int LineNumber, int StationNumber)>> GetStationIndexMappingsAsync(
        int projectUid, CancellationToken ct = default);
}
