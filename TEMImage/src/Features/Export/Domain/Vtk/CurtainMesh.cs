using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TEMImage.Features.Export.Domain.Entities;

namespace TEMImage.Features.Export.Domain.Vtk;

/// <summary>
/// Accumulates the geometry of a survey-line curtain section.
/// Each station contributes one vertical column of points and the quadrilaterals spanning the
/// gap to the previous one, so the mesh follows the resistivity layers instead of being a
/// stack of rectangles.
/// </summary>
internal sealed class CurtainMesh
{
    private readonly List<double> _coordinates = new List<double>();
    private readonly List<int> _cells = new List<int>();
    private readonly List<double> _resistivities = new List<double>();
    private readonly List<int> _lineNumbers = new List<int>();
    private readonly List<int> _stationNumbers = new List<int>();
    private readonly List<int> _layers = new List<int>();

    /// <summary>Number of quadrilateral cells accumulated so far.</summary>
    public int CellCount => _resistivities.Count;

    /// <summary>Cell resistivities, parallel to the cell arrays exposed by <see cref="Compact"/>.</summary>
    public IReadOnlyList<double> Resistivities => _resistivities;

    /// <summary>Line number of each cell.</summary>
    public IReadOnlyList<int> LineNumbers => _lineNumbers;

    /// <summary>Station number of each cell.</summary>
    public IReadOnlyList<int> StationNumbers => _stationNumbers;

    /// <summary>1-based resistivity layer index of each cell.</summary>
    public IReadOnlyList<int> Layers => _layers;

    /// <summary>
    /// Appends a vertical column of points at the given horizontal position, one point per
    /// interface elevation, and returns the index of its first point. Interfaces below the
    /// masking surface are lifted onto it.
    /// </summary>
    public int AddColumn(double x, double y, IReadOnlyList<double> interfaces, double doiElevation)
    {
        // Coordinates are stored flat as x, y, z triples, so the point count is a third of the
        // list length.
        int first = _coordinates.Count / 3;
        foreach (double elevation in interfaces)
        {
            _coordinates.Add(x);
            _coordinates.Add(y);
            // Max lifts points below the masking elevation onto it; with negative infinity as the
            // elevation nothing is clipped.
            _coordinates.Add(Math.Max(elevation, doiElevation));
        }

        return first;
    }

    /// <summary>
    /// Adds one quadrilateral per resistivity layer that has thickness on at least one side;
    /// layers collapsed on both sides would be degenerate and are skipped. Cells with a
    /// non-positive or non-finite resistivity are skipped without breaking the column indexing.
    /// </summary>
    public void AddLayerCells(int leftColumn, int rightColumn, int layerCount,
        Func<int, double> resistivityOfLayer, int lineNumber, int stationNumber)
    {
        for (int layer = 0; layer < layerCount; layer++)
        {
            // Each column holds layerCount + 1 interface points in descending elevation, so a
            // layer has thickness only when its top lies above its bottom.
            bool leftVaries = Z(leftColumn + layer) > Z(leftColumn + layer + 1);
            bool rightVaries = Z(rightColumn + layer) > Z(rightColumn + layer + 1);
            if (!leftVaries && !rightVaries)
            {
                continue;
            }

            double resistivity = resistivityOfLayer(layer);
            // The negated comparison also rejects NaN, which fails every ordered comparison.
            if (!(resistivity > 0) || !double.IsFinite(resistivity))
            {
                continue;
            }

            // The four corners run left top, left bottom, right bottom, right top, so each quad is
            // wound consistently.
            _cells.Add(leftColumn + layer);
            _cells.Add(leftColumn + layer + 1);
            _cells.Add(rightColumn + layer + 1);
            _cells.Add(rightColumn + layer);
            // Every accepted cell appends to all four per-cell lists, keeping them parallel to the
            // cell arrays.
            _resistivities.Add(resistivity);
            _lineNumbers.Add(lineNumber);
            _stationNumbers.Add(stationNumber);
            _layers.Add(layer + 1);
        }
    }

    /// <summary>Renumbers the points to drop unreferenced ones and returns the VTK arrays.</summary>
    public (double[] points, int[] cells) Compact()
    {
        int pointCount = _coordinates.Count / 3;
        int[] remap = new int[pointCount];
        Array.Fill(remap, -1);

        int used = 0;
        foreach (int point in _cells)
        {
            // New indices follow first use in the cell list, so points no cell references keep -1
            // and are dropped.
            if (remap[point] < 0)
            {
                remap[point] = used++;
            }
        }

        double[] points = new double[used * 3];
        for (int point = 0; point < pointCount; point++)
        {
            int newIndex = remap[point];
            if (newIndex >= 0)
            {
                points[newIndex * 3] = _coordinates[point * 3];
                points[newIndex * 3 + 1] = _coordinates[point * 3 + 1];
                points[newIndex * 3 + 2] = _coordinates[point * 3 + 2];
            }
        }

        int[] cells = new int[_cells.Count];
        for (int i = 0; i < cells.Length; i++)
        {
            cells[i] = remap[_cells[i]];
        }

        return (points, cells);
    }

    /// <summary>
    /// Z takes a point index, not a coordinate index.
    /// </summary>
    private double Z(int point) => _coordinates[point * 3 + 2];
}

/// <summary>
/// Resamples the stations of one survey line into evenly spaced curtain sections: smooth
/// log-resistivity segments where stations are close together, a block at every station and the
/// span of its neighbours where the spacing is too uneven to blend across.
/// </summary>
internal static class CurtainMeshBuilder
{
    /// <summary>Column intervals drawn along a smoothed section between two original stations.</summary>
    public const int SamplesPerSegment = 10;

    /// <summary>Segments longer than this multiple of the median spacing of their line become block edges instead.</summary>
    public const double MaxGapFactor = 3;

    /// <summary>Thickness of the half-space layer, which carries no stored thickness.</summary>
    public const double HalfSpaceThickness = 20;

    /// <summary>
    /// Distances at or below this count as zero, so coincident stations are treated as one
    /// position.
    /// </summary>
    private const double LengthTolerance = 1e-9;

    /// <summary>
    /// Builds the curtain mesh for the given export models, which must already be in profile order.
    /// With <paramref name="maskBelowDoi"/>, each station's surface is clipped to its own interpretation depth.
    /// </summary>
    public static CurtainMesh Build(IEnumerable<ExportModel> modelsInProfileOrder, bool interpolate, bool maskBelowDoi, CancellationToken ct = default)
    {
        var mesh = new CurtainMesh();

        // One curtain per line number, never joined across lines; grouping keeps the input order.
        foreach (IGrouping<int, ExportModel> eastingLine in modelsInProfileOrder.GroupBy(m => m.LineNumber))
        {
            ct.ThrowIfCancellationRequested();
            var stations = PrepareStations(eastingLine.ToList(), maskBelowDoi);
            // A curtain needs at least two usable stations; stations dropped in PrepareStations do
            // not count.
            if (stations.Count < 2)
            {
                continue;
            }

            var spacing = new double[stations.Count - 1];
            for (int i = 0; i < spacing.Length; i++)
            {
                spacing[i] = Distance(stations[i], stations[i + 1]);
            }

            // Coincident stations are not distinct survey positions, so they do not feed the median spacing.
            var reference = spacing.Where(d => d > LengthTolerance).OrderBy(d => d).ToArray();
            if (reference.Length == 0)
            {
                continue;
            }

            // With an even count this takes the upper middle value; for spacings 2, 4, 6, 8 the
            // median is 6 and maxGap is 18.
            double medianSpacing = reference[reference.Length / 2];
            double maxGap = MaxGapFactor * medianSpacing;

            if (interpolate)
            {
                AddInterpolatedLine(mesh, stations, spacing, maxGap, medianSpacing);
            }
            else
            {
                AddBlockLine(mesh, stations, spacing, maxGap, medianSpacing);
            }
        }

        return mesh;
    }

    private static void AddInterpolatedLine(CurtainMesh mesh, IReadOnlyList<Station> stations,
        double[] spacing, double maxGap, double medianSpacing)
    {
        var covered = new bool[stations.Count];
        // The last column of one segment is reused as the first of the next so adjacent segments
        // share points.
        int carryColumn = -1;
        int carryLayers = 0;
        double carryDoi = double.NaN;

        // Segments wider than the gap limit or of zero length are not interpolated.
        for (int k = 0; k < spacing.Length; k++)
        {
            var left = stations[k];
            var right = stations[k + 1];
            // A segment beyond the gap limit breaks the chain, so the next segment starts a fresh
            // column.
            if (spacing[k] > maxGap)
            {
                carryColumn = -1;
                continue;
            }

            if (spacing[k] <= LengthTolerance)
            {
                // Colocated stations: nothing to interpolate between them.
                carryColumn = -1;
                continue;
            }

            covered[k] = covered[k + 1] = true;
            // Only the layers both stations have are interpolated; extra layers on one side are
            // dropped.
            int layers = Math.Min(left.Resistivities.Length, right.Resistivities.Length);
            // At t = 0 this gives the left station's DOI elevation, or negative infinity when
            // either side is unmasked.
            double doi = LerpDoi(left.DoiElevation, right.DoiElevation, 0);
            // The shared column was built with the previous segment's layer count and DOI, so it
            // is reused only when both match.
            bool sharePreviousColumn = carryColumn >= 0 && carryLayers == layers && carryDoi.Equals(doi);
            int[] column = new int[SamplesPerSegment + 1];

            for (int step = 0; step <= SamplesPerSegment; step++)
            {
                if (step == 0 && sharePreviousColumn)
                {
                    column[0] = carryColumn;
                    continue;
                }

                double t = step / (double)SamplesPerSegment;
                var interfaces = new double[layers + 1];
                for (int i = 0; i <= layers; i++)
                {
                    interfaces[i] = Lerp(left.Interfaces[i], right.Interfaces[i], t);
                }

                column[step] = mesh.AddColumn(Lerp(left.X, right.X, t), Lerp(left.Y, right.Y, t),
                    interfaces, LerpDoi(left.DoiElevation, right.DoiElevation, t));
            }

            for (int sample = 0; sample < SamplesPerSegment; sample++)
            {
                // Cells take their value at the interval midpoint; with 10 samples the first uses
                // t = 0.05.
                double tMid = (sample + 0.5) / SamplesPerSegment;
                // The nearer original station owns the sample interval.
                int lineNumber = tMid < 0.5 ? left.StationNumber : right.StationNumber;
                mesh.AddLayerCells(column[sample], column[sample + 1], layers, layer =>
                {
                    double logLeft = Math.Log10(left.Resistivities[layer]);
                    double logRight = Math.Log10(right.Resistivities[layer]);
                    // Resistivity is blended in log space, so halfway between 10 and 1000 gives
                    // 100, not 505.
                    return Math.Pow(10, Lerp(logLeft, logRight, tMid));
                }, left.LineNumber, lineNumber);
            }

            carryColumn = column[SamplesPerSegment];
            carryLayers = layers;
            carryDoi = LerpDoi(left.DoiElevation, right.DoiElevation, 1);
        }

        // A station colocated with a covered neighbour counts as covered too.
        for (int k = 0; k < spacing.Length; k++)
        {
            // A colocated pair inherits coverage from either member, so a station stacked on an
            // interpolated one gets no block of its own.
            if (spacing[k] <= LengthTolerance && (covered[k] || covered[k + 1]))
            {
                covered[k] = covered[k + 1] = true;
            }
        }

        // Stations in gaps wider than the neighbour limit stay as blocks of their own.
        for (int i = 0; i < stations.Count; i++)
        {
            // Within a run of colocated uncovered stations only the first gets a block, avoiding
            // identical overlapping blocks.
            if (covered[i] || (i > 0 && spacing[i - 1] <= LengthTolerance && !covered[i - 1]))
            {
                continue;
            }

            var (ux, uy) = LineDirection(stations, spacing, i, maxGap);
            var station = stations[i];
            // Isolated blocks span one median spacing centred on the station.
            double half = medianSpacing / 2;
            AddBlock(mesh, station, (station.X - ux * half, station.Y - uy * half),
                (station.X + ux * half, station.Y + uy * half));
        }
    }

    private static void AddBlockLine(CurtainMesh mesh, IReadOnlyList<Station> stations,
        double[] spacing, double maxGap, double medianSpacing)
    {
        double half = medianSpacing / 2;
        for (int i = 0; i < stations.Count; i++)
        {
            var station = stations[i];
            var (ux, uy) = LineDirection(stations, spacing, i, maxGap);
            // A neighbour counts only when the gap to it is within the limit; otherwise that side
            // extends half a median spacing.
            bool hasPrevious = i > 0 && spacing[i - 1] <= maxGap;
            bool hasNext = i < stations.Count - 1 && spacing[i] <= maxGap;

            // Blocks meet at midpoints between neighbours so adjacent blocks share an edge without
            // overlap.
            var edgeA = hasPrevious ? Midpoint(stations[i - 1], station) : (station.X - ux * half, station.Y - uy * half);
            var edgeB = hasNext ? Midpoint(station, stations[i + 1]) : (station.X + ux * half, station.Y + uy * half);
            AddBlock(mesh, station, edgeA, edgeB);
        }
    }

    private static void AddBlock(CurtainMesh mesh, Station station,
        (double x, double y) edgeA, (double x, double y) edgeB)
    {
        int layers = station.Resistivities.Length;
        int center = mesh.AddColumn(station.X, station.Y, station.Interfaces, station.DoiElevation);
        // The flag orders the columns so that the quad always runs from edge A towards edge B.
        var edges = new[] { (edgeA, true), (edgeB, false) };

        foreach (var (edge, edgeFirst) in edges)
        {
            // An edge that collapses onto the station would add degenerate quads.
            if (Math.Sqrt((edge.x - station.X) * (edge.x - station.X) + (edge.y - station.Y) * (edge.y - station.Y)) <= LengthTolerance)
            {
                continue;
            }

            int other = mesh.AddColumn(edge.x, edge.y, station.Interfaces, station.DoiElevation);
            mesh.AddLayerCells(edgeFirst ? other : center, edgeFirst ? center : other, layers,
                layer => station.Resistivities[layer], station.LineNumber, station.StationNumber);
        }
    }

    private static List<Station> PrepareStations(IReadOnlyList<ExportModel> models, bool maskBelowDoi)
    {
        // Smoothing runs over all models before invalid ones are skipped, so smoothed[s] stays
        // aligned with models[s].
        List<double> smoothed = SmoothMedian3(models.Select(m => m.Doi).ToList());
        var stations = new List<Station>(models.Count);

        for (int s = 0; s < models.Count; s++)
        {
            var model = models[s];
            double[] resistivity = model.Resistivity ?? Array.Empty<double>();
            if (resistivity.Length == 0 || !double.IsFinite(model.UTM_X) || !double.IsFinite(model.UTM_Y) || !double.IsFinite(model.UTM_Z))
            {
                continue;
            }

            double[] thickness = model.Thickness ?? Array.Empty<double>();
            var interfaces = new double[resistivity.Length + 1];
            interfaces[0] = model.UTM_Z;
            for (int i = 0; i < resistivity.Length; i++)
            {
                // Layers beyond the stored thicknesses, normally the half-space, get the fixed
                // half-space thickness.
                double layerThickness = i < thickness.Length ? thickness[i] : HalfSpaceThickness;
                // Non-finite or non-positive thicknesses collapse to zero, so the layer is skipped
                // later as degenerate.
                interfaces[i + 1] = interfaces[i] - (double.IsFinite(layerThickness) && layerThickness > 0 ? layerThickness : 0);
            }

            // A missing, zero or non-finite DOI leaves the station unmasked.
            double doiElevation = maskBelowDoi && smoothed[s] > 0 && double.IsFinite(smoothed[s])
                ? model.UTM_Z - smoothed[s]
                : double.NegativeInfinity;

            stations.Add(new Station(model.LineNumber, model.StationNumber, model.UTM_X, model.UTM_Y, doiElevation, resistivity, interfaces));
        }

        return stations;
    }

    /// <summary>
    /// Running median of three with the edge stations kept as-is, which knocks out isolated
    /// outlier DOI spikes.
    /// </summary>
    private static List<double> SmoothMedian3(List<double> values)
    {
        // With two or fewer values there is no interior point to smooth.
        if (values.Count <= 2)
        {
            return new List<double>(values);
        }

        var smoothed = new List<double>(values.Count) { values[0] };
        for (int i = 1; i < values.Count - 1; i++)
        {
            // For DOIs 10, 80, 12 the middle value becomes 12, removing the single spike.
            var window = new[] { values[i - 1], values[i], values[i + 1] };
            Array.Sort(window);
            smoothed.Add(window[1]);
        }
        smoothed.Add(values[values.Count - 1]);

        return smoothed;
    }

    /// <summary>
    /// Unit vector from a station towards its neighbour on the line, borrowed from the other side
    /// when the neighbour is colocated and skipping ahead across any colocated run.
    /// </summary>
    private static (double ux, double uy) LineDirection(IReadOnlyList<Station> stations, double[] spacing, int index, double maxGap)
    {
        // Forward neighbours are searched only while spacings stay within the gap limit.
        for (int j = index; j < spacing.Length && spacing[j] <= maxGap; j++)
        {
            if (Distance(stations[index], stations[j + 1]) > LengthTolerance)
            {
                return Unit(stations[index], stations[j + 1]);
            }
        }

        for (int j = index - 1; j >= 0 && spacing[j] <= maxGap; j--)
        {
            if (Distance(stations[j], stations[index]) > LengthTolerance)
            {
                return Unit(stations[j], stations[index]);
            }
        }

        // Falls back to the nearest distinct station in either direction, ignoring the gap limit.
        for (int reach = 1; reach < stations.Count; reach++)
        {
            if (index + reach < stations.Count && Distance(stations[index], stations[index + reach]) > LengthTolerance)
            {
                return Unit(stations[index], stations[index + reach]);
            }

            if (index - reach >= 0 && Distance(stations[index - reach], stations[index]) > LengthTolerance)
            {
                return Unit(stations[index - reach], stations[index]);
            }
        }

        // All stations coincide; east is used as an arbitrary direction.
        return (1, 0);
    }

    private static (double ux, double uy) Unit(Station from, Station to)
    {
        // Callers check that the distance exceeds the tolerance, so this never divides by zero.
        double length = Distance(from, to);
        return ((to.X - from.X) / length, (to.Y - from.Y) / length);
    }

    private static (double x, double y) Midpoint(Station a, Station b) => ((a.X + b.X) / 2, (a.Y + b.Y) / 2);

    private static double Distance(Station a, Station b)
        => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    private static double LerpDoi(double a, double b, double t)
        => !double.IsFinite(a) || !double.IsFinite(b) ? double.NegativeInfinity : Lerp(a, b, t);

    private sealed record Station(int LineNumber, int StationNumber, double X, double Y, double DoiElevation,
        double[] Resistivities, double[] Interfaces);
}
