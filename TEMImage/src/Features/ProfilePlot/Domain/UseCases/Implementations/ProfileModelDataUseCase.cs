/*
 * Turns a drawn line into profile model data: the points are converted from lat/lng to a projected
 * system, each station model of the inversion run is projected onto that polyline, and models
 * farther from it than the search radius are dropped. The rest are ordered along the line, cut to
 * a common layer count and written into a ProfileDataPayload serialized to JSON. The drawn points
 * come back with projected coordinates and cumulative distance on the same scale as the models'
 * Distance. Null means fewer than two points, no models, or no model near the line.
 */
using TEMImage.Features.ProfilePlot.Domain.Entities;
using TEMImage.Features.ProfilePlot.Domain.Interfaces;
using TEMImage.Features.ProfilePlot.Domain.ValueObjects;
using TEMImage.Shared.Calculations;
using Microsoft.Extensions.Logging;

namespace TEMImage.Features.ProfilePlot.Domain.UseCases.Implementations;

/// <summary>
/// Builds the profile model data set (UTMx, UTMy, Lat, Long, Elevation, multi-layer Resistivity,
/// Thickness, Data_residual, Distance) from inversion station models that lie along a drawn profile,
/// plus updated per-point distance along the profile.
/// </summary>
public sealed class ProfileModelDataUseCase : IProfileModelDataBuilder
{
    private readonly IStationModelRepository _models;
    private readonly ILogger<ProfileModelDataUseCase> _logger;

    public ProfileModelDataUseCase(IStationModelRepository models, ILogger<ProfileModelDataUseCase> logger)
    {
        _models = models;
        _logger = logger;
    }

    public async Task<ProfileBuildData?> BuildProfileDataAsync(
        IReadOnlyList<ProfileGpsPoint> gpsPoints,
        long inversionRunId,
        double searchRadiusMeters,
        CancellationToken ct = default)
    {
        // With fewer than two points there is no segment to project onto, so nothing is built.
        if (gpsPoints.Count < 2)
        {
            return null;
        }

        var models = await _models.GetByInversionRunIdAsync(inversionRunId, ct).ConfigureAwait(false);
        if (models.Count == 0)
        {
            _logger.LogDebug("Profile gets no models: inversion run {InversionRunId} has no station models", inversionRunId);
            return null;
        }

        // The EPSG is read from the inversion's project; without one the zone of the first
        // point is used. Coordinate conversion (lat/lon -> UTM) uses that zone.
        var projectId = await _models.GetProjectIdByInversionRunIdAsync(inversionRunId, ct).ConfigureAwait(false);
        var firstPoint = gpsPoints[0];
        // Both a missing project and a project without an EPSG fall back to the zone from the
        // first point.
        var epsg = projectId is { } pid
            ? (await _models.GetProjectEpsgAsync(pid, ct).ConfigureAwait(false))
              ?? CoordinateTransform.EPSGZoneFromLatLng(firstPoint.Latitude, firstPoint.Longitude)
            : CoordinateTransform.EPSGZoneFromLatLng(firstPoint.Latitude, firstPoint.Longitude);
        // fwd takes longitude then latitude and yields projected x, y; inv goes back and yields
        // longitude then latitude, matching how both are called below.
        var fwd = new CoordinateTransform(CoordinateTransform.LatLng, CoordinateTransform.EPSG(epsg));
        var inv = new CoordinateTransform(CoordinateTransform.EPSG(epsg), CoordinateTransform.LatLng);

        var utmLine = new List<(double X, double Y)>(gpsPoints.Count);
        foreach (var point in gpsPoints)
        {
            var (ux, uy) = fwd.Transform(point.Longitude, point.Latitude);
            utmLine.Add((ux, uy));
        }

        // The radius is floored at 1 m, so a zero or negative radius still keeps models lying
        // within a metre of the line.
        var maxDistance = Math.Max(1.0, searchRadiusMeters);
        var projections = new List<(double Along, double Px, double Py, StationModelData Model)>();
        foreach (var model in models)
        {
            // The model's UtmX and UtmY are compared with the line in the EPSG chosen above, and
            // what gets stored later is the foot point on the line, not the model's own position.
            var (px, py, along, perpendicular) = ProjectOntoUtmPolyline(utmLine, model.UtmX, model.UtmY);
            if (perpendicular > maxDistance)
            {
                continue;
            }

            projections.Add((along, px, py, model));
        }

        if (projections.Count == 0)
        {
            _logger.LogDebug(
                "Profile gets no models: none of the {Count} models of inversion run {InversionRunId} lie within {SearchRadiusMeters} m of the line",
                models.Count,
                inversionRunId,
                maxDistance);

            return null;
        }

        // Sorting by Along orders models from the line's first point to its last; List.Sort is not
        // stable, so models with equal Along may end in either order.
        projections.Sort((a, b) => a.Along.CompareTo(b.Along));

        var nModels = projections.Count;
        // A model with n thicknesses gives at most n+1 layers, and the smallest count over all
        // kept models is used for every model. Example: 5 resistivities with 4 thicknesses gives
        // 5, 3 with 3 gives 3, so nLayers is 3.
        var nLayers = projections.Min(p =>
            Math.Min(p.Model.Resistivities.Count, p.Model.Thicknesses.Count + 1));

        if (nLayers < 0)
        {
            nLayers = 0;
        }

        var payload = new ProfileDataPayload
        {
            ProjectId = projectId ?? 0,
            UTMx = new double[nModels],
            UTMy = new double[nModels],
            Latitude = new double[nModels],
            Longitude = new double[nModels],
            Elevation = new double[nModels],
            UTMz = new double[nModels],
            Resistivity = new List<double[]>(nModels),
            Thickness = new List<double[]>(nModels),
            DataResidual = new double[nModels],
            Distance = new double[nModels],
            DOI = new double?[nModels],
        };

        var badPositions = 0;
        Exception? badPositionFailure = null;

        for (var index = 0; index < nModels; index++)
        {
            var (along, x, y, model) = projections[index];
            payload.UTMx[index] = x;
            payload.UTMy[index] = y;

            // A failed inverse conversion does not stop the build: that model gets 0,0, failures
            // are counted, and the first exception is kept for the single warning after the loop.
            try
            {
                var (lng, lat) = inv.Transform(x, y);
                payload.Longitude[index] = lng;
                payload.Latitude[index] = lat;
            }
            catch (Exception ex)
            {
                badPositions++;
                badPositionFailure ??= ex;
                payload.Longitude[index] = 0;
                payload.Latitude[index] = 0;
            }

            payload.Elevation[index] = model.Elevation;
            payload.UTMz[index] = model.UtmZ;
            payload.DataResidual[index] = model.DataFit;
            payload.Distance[index] = along;
            // A DOI of zero or less is stored as null.
            payload.DOI[index] = model.Doi > 0 ? model.Doi : null;

            // Thicknesses can be one shorter than nLayers; Array.Resize then pads the end with 0,
            // so every row has exactly nLayers values. With nLayers 5 and 4 thicknesses, the fifth
            // thickness is 0.
            var resistivities = model.Resistivities.Take(nLayers).ToArray();
            var thicknesses = model.Thicknesses.Take(nLayers).ToArray();
            if (resistivities.Length != nLayers)
            {
                Array.Resize(ref resistivities, nLayers);
            }

            if (thicknesses.Length != nLayers)
            {
                Array.Resize(ref thicknesses, nLayers);
            }

            payload.Resistivity.Add(resistivities);
            payload.Thickness.Add(thicknesses);
        }

        if (badPositions > 0)
        {
            _logger.LogWarning(
                badPositionFailure,
                "Could not convert {FailedCount} of {Count} profile model positions of inversion run {InversionRunId} from EPSG {Epsg} to lat/lng; they were stored as 0,0",
                badPositions,
                nModels,
                inversionRunId,
                epsg);
        }

        var profileDataJson = System.Text.Json.JsonSerializer.Serialize(payload);

        // Point distance is the summed straight-line length between consecutive projected points,
        // the same measure as Along. Example: projected points (0,0), (300,400), (300,1000) get 0,
        // 500 and 1100.
        var updatedGpsPoints = new List<ProfileGpsPoint>(gpsPoints.Count);
        var accumulatedDistance = 0.0;
        for (var index = 0; index < gpsPoints.Count; index++)
        {
            var point = gpsPoints[index];
            var (utmX, utmY) = fwd.Transform(point.Longitude, point.Latitude);

            if (index > 0)
            {
                var previous = updatedGpsPoints[index - 1];
                var dx = utmX - previous.UtmX;
                var dy = utmY - previous.UtmY;
                accumulatedDistance += Math.Sqrt((dx * dx) + (dy * dy));
            }

            updatedGpsPoints.Add(new ProfileGpsPoint(
                accumulatedDistance,
                point.Latitude,
                point.Longitude,
                utmX,
                utmY,
                0.0));
        }

        return new ProfileBuildData(projectId ?? 0, nModels, nLayers, profileDataJson, updatedGpsPoints);
    }

    /// <summary>
    /// Returns the closest point on the polyline to (x, y), its distance along the line from the
    /// first point, and its perpendicular distance. Example: for segment (0,0)-(100,0), point
    /// (30,40) gives t 0.3, foot (30,0), Along 30, Perpendicular 40; point (150,10) clamps t to 1,
    /// foot (100,0), Perpendicular about 51.
    /// </summary>
    private static (double X, double Y, double Along, double Perpendicular) ProjectOntoUtmPolyline(
        IReadOnlyList<(double X, double Y)> points,
        double x,
        double y)
    {
        var bestDistSq = double.PositiveInfinity;
        var bestX = 0.0;
        var bestY = 0.0;
        var bestAlong = 0.0;
        var accumulatedLength = 0.0;

        for (var index = 1; index < points.Count; index++)
        {
            var (x0, y0) = points[index - 1];
            var (x1, y1) = points[index];
            var dx = x1 - x0;
            var dy = y1 - y0;
            var segmentLengthSq = (dx * dx) + (dy * dy);
            var segmentLength = segmentLengthSq > 0 ? Math.Sqrt(segmentLengthSq) : 0.0;

            double t;
            // A zero-length segment from a repeated point projects every position onto its start
            // and adds nothing to the accumulated length.
            if (segmentLengthSq <= 0)
            {
                t = 0.0;
            }
            else
            {
                var px = x - x0;
                var py = y - y0;
                t = ((px * dx) + (py * dy)) / segmentLengthSq;
                // Clamping keeps the foot point inside the segment, so a position beyond an end is
                // measured to that end point.
                t = Math.Clamp(t, 0.0, 1.0);
            }

            var projX = x0 + (t * dx);
            var projY = y0 + (t * dy);
            var pdx = x - projX;
            var pdy = y - projY;
            var distSq = (pdx * pdx) + (pdy * pdy);

            // Strict less-than keeps the earlier segment when two are equally close, such as at a
            // shared vertex.
            if (distSq < bestDistSq)
            {
                bestDistSq = distSq;
                bestX = projX;
                bestY = projY;
                bestAlong = accumulatedLength + (segmentLength * t);
            }

            accumulatedLength += segmentLength;
        }

        return (bestX, bestY, bestAlong, Math.Sqrt(bestDistSq));
    }
}
