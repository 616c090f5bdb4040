/*
 * Fetches station index mappings for a project through the lookup contract. Each DTO is copied
 * into a named tuple of station number, station UID and line UID, in the order the contract
 * returns them.
 */
using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Shared.Contracts.Map;
using TEMImage.Shared.Contracts.ModelPlot;

namespace TEMImage.Features.Map.Service;
/// <summary>
/// Server-backed implementation of <see cref="IMapService"/> and <see cref="IMapStationIndexContract"/>.
/// </summary>
public sealed class MapService(
    IStationIndexLookupContract lookupContract) : IMapService, IMapStationIndexContract
{
    public async Task<IReadOnlyList<(int StationNumber, int StationUid, int LineUid)>>
        GetStationIndexMappingsAsync(int projectUid, CancellationToken ct = default)
    {
        IReadOnlyList<StationIndexMappingDto> dtos =
            await lookupContract.GetStationIndexMapAsync(projectUid, ct);

        // The list is sized to the DTO count, since there is exactly one tuple per DTO.
        List<(int StationNumber, int StationUid, int LineUid)> result =
            new(dtos.Count);
        foreach (StationIndexMappingDto dto in dtos)
        {
            result.Add((dto.StationNumber, dto.StationUid, dto.LineUid));
        }
        return result;
    }
}
