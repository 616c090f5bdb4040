using TEMImage.Features.ProfilePlot.Domain.Interfaces;
using TEMImage.Shared.Contracts.ProfilePlot;

namespace TEMImage.Features.ProfilePlot.Service;

/// <summary>
/// Returns every profile that has a drawable geometry (at least two GPS points), together with
/// its (latitude, longitude) polyline and line colour.
/// </summary>
public sealed class ProfileLinesContractService : IProfileLinesContract
{
    private readonly IProfileListRepository _repository;

    public ProfileLinesContractService(IProfileListRepository repository)
    {
        _repository = repository;
    }

    public async Task<IReadOnlyList<ProfileLineDto>> GetAllAsync(CancellationToken ct = default)
    {
        // Profiles with fewer than two GPS points are dropped because they cannot form a line.
        var profiles = await _repository.GetAllAsync().ConfigureAwait(false);
        return profiles
            .Where(p => p.GpsPoints.Count >= 2)
            .Select(p => new ProfileLineDto(
                p.Id,
                p.ProfileName,
                p.GpsPoints.Select(gp => new ProfilePointDto(gp.Latitude, gp.Longitude)).ToList(),
                p.LineColorArgb))
            .ToList();
    }
}
