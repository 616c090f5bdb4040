namespace TEMImage.Features.LineIntervals.Domain.Calculations;

/// <summary>
/// Picks the stations that lie within a distance of a line drawn on the map, and places each at
/// its distance along the drawn line.
/// </summary>
public static class DrawnLineSelector
{
    /// <summary>A point of the drawn line, in UTM metres.</summary>
    public sealed record Vertex(double X, double Y);

    /// <summary>A station that may be selected.</summary>
    public sealed record Station(long Id, double UtmX, double UtmY, DateTime Time);

    /// <summary>A selected station and its distance along the drawn line from its first point.</summary>
    public sealed record SelectedStation(long Id, double AlongMeters);

    /// <summary>
    /// Every station whose nearest distance to the polyline is at most
    /// <paramref name="maxDistanceMeters"/>, ordered along the line; stations at the same place keep
    /// the order they were given in.
    /// </summary>
    public static IReadOnlyList<SelectedStation> SelectAlongPolyline(
        IReadOnlyList<Vertex> polyline, IReadOnlyList<Station> stations, double maxDistanceMeters)
    {
        var selected = new List<SelectedStation>();
        foreach (var station in stations)
        {
            double bestDistance = double.PositiveInfinity, bestAlong = 0, segmentStart = 0;
            for (int i = 0; i + 1 < polyline.Count; i++)
            {
                var (a, b) = (polyline[i], polyline[i + 1]);
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double length = Math.Sqrt(dx * dx + dy * dy);
                double t = length == 0 ? 0 : Math.Clamp(((station.UtmX - a.X) * dx + (station.UtmY - a.Y) * dy) / (length * length), 0, 1);
                double px = a.X + t * dx, py = a.Y + t * dy;
                double distance = Math.Sqrt((station.UtmX - px) * (station.UtmX - px) + (station.UtmY - py) * (station.UtmY - py));
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestAlong = segmentStart + t * length;
                }
                segmentStart += length;
            }

            if (bestDistance <= maxDistanceMeters)
                selected.Add(new SelectedStation(station.Id, bestAlong));
        }

        return selected.OrderBy(s => s.AlongMeters).ToList();
    }
}
