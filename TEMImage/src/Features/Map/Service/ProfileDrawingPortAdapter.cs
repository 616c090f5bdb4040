/*
 * Connects map profile drawing to the shared profile contracts. Reading maps every profile line
 * DTO, including its points, to domain types. Creating a profile converts the request and points
 * to DTOs, and after a successful create it raises ProfileLinesInvalidated so listeners can reload
 * the lines. Dispose holds no resources and does nothing.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Shared.Contracts.ProfilePlot;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Map.Service;
/// <summary>
/// Implements <see cref="IProfileDrawingPort"/> by adapting shared cross-feature
/// contracts to map-domain profile drawing types.
/// </summary>
public sealed class ProfileDrawingPortAdapter(
    ICreateProfileContract createProfile,
    IProfileLinesContract profileLines,
    ILogger<ProfileDrawingPortAdapter> logger) : IProfileDrawingPort, IDisposable
{
    /// <inheritdoc />
    public event Action? ProfileLinesInvalidated;

    /// <inheritdoc />
    public async Task<IReadOnlyList<ProfileLine>> GetProfileLinesAsync(CancellationToken ct = default)
    {
        IReadOnlyList<ProfileLineDto> dtos = await profileLines.GetAllAsync(ct).ConfigureAwait(false);
        return dtos.Select(MapLine).ToList();
    }

    /// <inheritdoc />
    public Task<Result<long>> CreateProfileAsync(ProfileCreationRequest request, IReadOnlyList<ProfilePoint> points, CancellationToken ct = default)
    {
        // A missing request gives a failed Result and a warning instead of an exception, so
        // callers handle it like any other creation failure.
        if (request == null)
        {
            logger.LogWarning("Profile not created: the creation request is missing");
            return Task.FromResult(Result<long>.Failure("Missing profile creation request."));
        }

        ProfileCreationRequestDto requestDto = new(request.ProfileName, request.InversionRunId, request.SearchRadiusMeters);
        List<ProfilePointDto> pointDtos = points.Select(p => new ProfilePointDto(p.Latitude, p.Longitude)).ToList();
        // The check and the conversion run before any await, so a null request returns an already
        // completed task.
        return CreateAndInvalidateAsync(requestDto, pointDtos, ct);
    }

    private async Task<Result<long>> CreateAndInvalidateAsync(
        ProfileCreationRequestDto requestDto,
        IReadOnlyList<ProfilePointDto> pointDtos,
        CancellationToken ct)
    {
        Result<long> result = await createProfile.CreateAsync(requestDto, pointDtos, ct).ConfigureAwait(false);
        // A failed creation leaves the event unraised, which means listeners reload only when a
        // new line exists.
        if (result.IsSuccess)
        {
            // With ConfigureAwait(false), this can run on a thread-pool thread rather than the
            // caller's context, so UI subscribers may need to marshal back.
            ProfileLinesInvalidated?.Invoke();
        }
        return result;
    }

    /// <inheritdoc />
    public void Dispose()
    {
    }

    private static ProfilePoint MapPoint(ProfilePointDto dto)
    {
        return new ProfilePoint(dto.Latitude, dto.Longitude);
    }

    private static ProfileLine MapLine(ProfileLineDto dto)
    {
        // A line with no stored color gets 0 as its ARGB value.
        return new ProfileLine(
            dto.Id,
            dto.Name,
            dto.Points.Select(MapPoint).ToList(),
            dto.LineColorArgb ?? 0);
    }
}
