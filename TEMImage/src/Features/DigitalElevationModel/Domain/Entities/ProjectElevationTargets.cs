namespace TEMImage.Features.DigitalElevationModel.Domain.Entities;

/// <summary>
/// One project's elevation inputs, stated once: every usable row's projected coordinate mapped onto the deduplicated terrain
/// positions to sample, with the station and model positions kept apart. The sampler can ask the terrain for these positions
/// alone instead of netting out every input position — stations that repeat all night and all of a project's model rows, which
/// never need elevation — which is what lets the DEM download skip the tiles those positions never touch.
/// </summary>
public sealed class ProjectElevationTargets
{
    // Cell size used to tell which rows lie at or beside a position without a fix.
    const double WithoutFixTolerance = 1.0;

    // For each coordinate, the index of its position in "Positions", or -1 when it has no usable coordinate.
    readonly int[] _positionOf;

    // The coordinates are taken as given: the caller reads them once for both this and the rows
    // those coordinates were projected from, so the two can never fall out of step.
    public ProjectElevationTargets(long projectId, int epsg, IReadOnlyList<Coordinate> coordinates)
    {
        ProjectId   = projectId;
        // A non-positive code is stored as 0, so two targets given -1 and 0 still compare equal in
        // HasSameRowsAs.
        Epsg        = epsg > 0 ? epsg : 0;
        Coordinates = coordinates;
        _positionOf = new int[coordinates.Count];

        // Stations without an actual fix fall back to the alt-az layout's pseudo-position - the
        // coordinates of fixed model rows. Skip every row at or beside such a position: terrain is continuous,
        // so they would only repeat its height and force fetching those tiles to find out.
        var fixedCells = coordinates
        .Where(c => !c.HasGpsFix && IsUsable(c.X, c.Y))
        .Select(c => CellOf(c.X, c.Y))
        .ToHashSet();

        // Positions are numbered in first-seen row order, so the same rows always give the same
        // indexes.
        var positions    = new List<DemPosition>();
        var byCoordinate = new Dictionary<(double, double), int>();
        var stations     = new HashSet<int>();
        var models       = new HashSet<int>();
        int stationRows = 0, modelRows = 0;

        for (int i = 0; i < coordinates.Count; i++)
        {
            var coordinate = coordinates[i];

            // Rows dropped here still count toward the without-position totals, split by source,
            // and map to -1.
            if (!IsUsable(coordinate.X, coordinate.Y) || IsNear(fixedCells, coordinate.X, coordinate.Y))
            {
                _positionOf[i] = -1;
                if (coordinate.Source == CoordinateSource.Station) stationRows++;
                else modelRows++;
                continue;
            }

            // Deduplication is by exact coordinate equality; two rows a hair apart become two
            // positions.
            if (!byCoordinate.TryGetValue((coordinate.X, coordinate.Y), out var position))
            {
                position = positions.Count;
                byCoordinate.Add((coordinate.X, coordinate.Y), position);
                // The position's own lon/lat is what is sampled and what the map marks; built against the
                // project's epsg so its map fields are never re-projected.
                positions.Add(new DemPosition(coordinate.X, coordinate.Y, Epsg));
            }

            // Several rows may share one index; StationPositions and ModelPositions may also share
            // an index when a station and a model row sit on the same coordinate.
            _positionOf[i] = position;
            (coordinate.Source == CoordinateSource.Station ? stations : models).Add(position);
        }

        Positions            = positions;
        // Sorted so the sets come out in Positions order whatever the hash order.
        StationPositions     = stations.Order().ToArray();
        ModelPositions       = models.Order().ToArray();
        StationRowsWithoutPosition = stationRows;
        ModelRowsWithoutPosition   = modelRows;
    }

    public long ProjectId { get; }
    public int Epsg { get; }

    /// <summary>One entry per table row, in row order, carrying the row's own id and source.</summary>
    public IReadOnlyList<Coordinate> Coordinates { get; }

    /// <summary>The deduplicated positions to sample, in the project's projected grid.</summary>
    public IReadOnlyList<DemPosition> Positions { get; }

    /// <summary>Indexes (into <see cref="Positions"/>) of the positions occupied by station rows.</summary>
    public IReadOnlyList<int> StationPositions { get; }

    /// <summary>Indexes (into <see cref="Positions"/>) of the positions occupied by model rows.</summary>
    public IReadOnlyList<int> ModelPositions { get; }

    public int StationRowsWithoutPosition { get; }
    public int ModelRowsWithoutPosition { get; }
    public int RowsWithoutPosition => StationRowsWithoutPosition + ModelRowsWithoutPosition;

    /// <summary>
    /// The position a row was sampled at, or <c>-1</c> when the row has no usable coordinate. Lets the sample be
    /// written back onto the row even where several rows share one position.
    /// </summary>
    public int PositionOf(int coordinateIndex) => _positionOf[coordinateIndex];

    /// <summary>Sampled positions among the station positions and among the model positions.</summary>
    public (int Sampled, int Blank) CountSampled(DemSampleResult result)
    {
        // The second count is the sampled model positions, not blanks; a position in both sets
        // counts once in each.
        int sampled(IReadOnlyList<int> set) => set.Count(i => result.Status[i] == DemSampleStatus.Sampled);
        return (sampled(StationPositions), sampled(ModelPositions));
    }

    /// <summary>True when the two hold the same rows in the same order - the only case a saved selection survives.</summary>
    public bool HasSameRowsAs(ProjectElevationTargets other)
    {
        // Any difference in project, grid or row count fails fast before the row-by-row walk.
        if (ProjectId != other.ProjectId || Epsg != other.Epsg || Coordinates.Count != other.Coordinates.Count) return false;

        for (int i = 0; i < Coordinates.Count; i++)
        {
            var a = Coordinates[i];
            var b = other.Coordinates[i];
            // Equals rather than == so NaN coordinates in the same row still match.
            if (a.Id != b.Id || a.Source != b.Source || !a.X.Equals(b.X) || !a.Y.Equals(b.Y)) return false;
        }

        return true;
    }

    /// <summary>
    /// Exactly (0, 0) is taken as an unset coordinate, not a real point.
    /// </summary>
    static bool IsUsable(double x, double y) => double.IsFinite(x) && double.IsFinite(y) && !(x == 0 && y == 0);

    /// <summary>
    /// Floor rather than a cast keeps negative coordinates in the right cell: -0.5 lands in cell
    /// -1, not 0.
    /// </summary>
    static (long Column, long Row) CellOf(double x, double y)
        => ((long)Math.Floor(x / WithoutFixTolerance), (long)Math.Floor(y / WithoutFixTolerance));

    static bool IsNear(HashSet<(long, long)> cells, double x, double y)
    {
        if (cells.Count == 0) return false;

        var (column, row) = CellOf(x, y);
        // The 3×3 block means anything within one tolerance of a fix-less position is caught, and
        // some points up to two cells away too: with tolerance 1, a fix-less point at 0.9 (cell 0)
        // catches rows anywhere in [-1, 2).
        for (long dy = -1; dy <= 1; dy++)
        for (long dx = -1; dx <= 1; dx++)
        {
            if (cells.Contains((column + dx, row + dy))) return true;
        }

        return false;
    }
}
