/*
 * Small DEM use cases over the coordinate and EPSG repositories. They list project coordinate
 * details, remove a project's DEM heights, collect a project's station and model rows with its
 * EPSG code as elevation targets, open a DEM file and write sampled heights back.
 * ApplyDemElevationsUseCase takes targets of the kind built here together with a sample result,
 * matching rows to sample positions through the targets.
 */
using TEMImage.Features.DigitalElevationModel.Domain.Entities;
using TEMImage.Features.DigitalElevationModel.Domain.Interfaces;
using TEMImage.Features.DigitalElevationModel.Domain.UseCases.Interfaces;

namespace TEMImage.Features.DigitalElevationModel.Domain.UseCases.Implementations;

public class GetProjectCoordinateDetailsUseCase(ICoordinateRepository coordinates) : IGetProjectsCoordinateDetailsUseCase
{
    public async Task<IList<ProjectCoordinateDetails>> GetProjectCoordinateDetailsAsync(CancellationToken ct = default) =>
        await coordinates.GetProjectCoordinateDetailsAsync(ct);
}

public class ResetDigitalElevationUseCase(ICoordinateRepository coordinates) : IResetDigitalElevationUseCase
{
    public Task ResetDigitalElevationAsync(long projectId, CancellationToken ct = default) =>
        coordinates.RemoveDigitalElevationModelAsync(projectId, ct);
}

/// <summary>A project's station and model positions, in the project's coordinate system.</summary>
public class GetProjectElevationTargetsUseCase(ICoordinateRepository coordinates, IEpsgRepository epsg)
    : IGetProjectElevationTargetsUseCase
{
    public async Task<ProjectElevationTargets> GetAsync(long projectId, CancellationToken ct = default)
    {
        // Station rows come first and model rows are appended after them, so the target rows are
        // ordered stations then models.
        var rows = await coordinates.GetStationCoordinatesAsync(projectId, ct);
        rows.AddRange(await coordinates.GetModelCoordinatesFromProjectAsync(projectId, ct));
        return new ProjectElevationTargets(projectId, await epsg.GetProjectEpsgAsync(projectId, ct), rows);
    }
}

/// <summary>Opens a DEM file; one without a coordinate system of its own is taken to be in the project's.</summary>
public class OpenDemFileUseCase(IDemRasterReader reader) : IOpenDemFileUseCase
{
    public IReadOnlyList<DemFileFormat> Formats => reader.Formats;

    public Task<IDemRaster> OpenAsync(string filePath, int projectEpsg, CancellationToken ct = default) =>
        reader.OpenAsync(filePath, ct);

    /// <summary>
    /// Returns true only when it sets a system. A raster with its own CRS, or a project EPSG of 0
    /// or less, is left alone. For example, no CRS and EPSG 32633 sets "EPSG:32633", marked as
    /// assumed.
    /// </summary>
    public bool AssumeProjectCoordinateSystem(IDemRaster dem, int projectEpsg)
    {
        if (dem.Info.HasCrs || projectEpsg <= 0)
            return false;
        dem.SetCoordinateSystem($"EPSG:{projectEpsg}", assumed: true);
        return true;
    }
}

/// <summary>Writes the sampled heights onto every row at a sampled position.</summary>
public class ApplyDemElevationsUseCase(ICoordinateRepository coordinates) : IApplyDemElevationsUseCase
{
    public async Task<DemApplySummary> ApplyAsync(ProjectElevationTargets targets, DemSampleResult result, CancellationToken ct = default)
    {
        var updated = new List<Coordinate>();
        for (var i = 0; i < targets.Coordinates.Count; i++)
        {
            // A negative position means the row has no sample position; such rows are skipped, as
            // are positions whose status is anything but Sampled.
            var position = targets.PositionOf(i);
            if (position < 0 || result.Status[position] != DemSampleStatus.Sampled)
                continue;
            var row = targets.Coordinates[i];
            // The row object itself is changed, so the targets passed in hold the new heights
            // afterward.
            row.DigitalElevation = result.Elevations[position];
            updated.Add(row);
        }
        // Only changed rows go to the repository; when nothing was sampled, an empty list is still
        // passed.
        await coordinates.UpdateElevationAsync(updated, ct);
        // The counts come from the targets and the sample result, not from the updated list.
        var (stations, models) = targets.CountSampled(result);
        return new DemApplySummary(stations, models);
    }
}
