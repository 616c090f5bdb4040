/*
 * Matches every row to the shot with the smallest squared planar distance from it, and returns
 * that shot's line id, number and profile coordinate under the row's id. Assign builds one
 * ShotSpatialIndex over the shots and then queries it once per row. The index drops shots with
 * non-finite or repeated coordinates and arranges the rest in place as an implicit kd-tree. Each
 * query starts from the first input shot and walks the tree, keeping the closest shot found. Exact
 * distance ties go to the lower input position, so the result does not depend on the tree layout.
 */
using System.Diagnostics.CodeAnalysis;

using TEMImage.Features.LineIntervals.Domain.Entities;

namespace TEMImage.Features.LineIntervals.Domain.Calculations;

public static class NearestShotLineAssignment
{
    public static IReadOnlyList<LineAssignment> Assign(IReadOnlyList<AssignableRow> rows,
                                                       IReadOnlyList<Shot> shots)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(shots);

        // Both empty cases return before the index is built, because the index reads shots[0]
        // unconditionally and needs at least one shot.
        if (rows.Count == 0 || shots.Count == 0)
        {
            return Array.Empty<LineAssignment>();
        }

        ShotSpatialIndex index = new(shots);
        // There is one assignment per row, in input row order, so the output lines up index for
        // index with rows.
        List<LineAssignment> assignments = new(rows.Count);

        foreach (AssignableRow row in rows)
        {
            Shot nearest = index.FindNearest(row);
            assignments.Add(new LineAssignment(row.Id,
                                               nearest.LineId,
                                               nearest.LineNumber,
                                               nearest.LineProfileCoordinate));
        }

        return assignments;
    }

    /// <summary>
    /// Squared distance orders candidates the same way as true distance without a square root, and
    /// Search compares it directly against squared gaps along one axis.
    /// </summary>
    private static double DistanceSquared(AssignableRow row, Shot shot)
    {
        double deltaX = row.UtmX - shot.UtmX;
        double deltaY = row.UtmY - shot.UtmY;

        return (deltaX * deltaX) + (deltaY * deltaY);
    }

    public readonly record struct Shot(double UtmX,
                                       double UtmY,
                                       long LineId,
                                       int LineNumber,
                                       double LineProfileCoordinate);

    private readonly record struct IndexedShot(Shot Shot, int SourceIndex);

    private sealed class ShotSpatialIndex
    {
        /// <summary>
        /// This is an implicit kd-tree: each range's median element is its node, the left half
        /// holds values at or below it on the split axis, and the right half holds values at or
        /// above it.
        /// </summary>
        private readonly IndexedShot[] _tree;
        /// <summary>
        /// This is the fallback answer with source index 0, kept even if that shot was filtered out
        /// of the tree, so FindNearest always has a shot to return.
        /// </summary>
        private readonly IndexedShot _first;

        public ShotSpatialIndex(IReadOnlyList<Shot> shots)
        {
            _first = new IndexedShot(shots[0], 0);

            // Shots are scanned in input order, so among shots at identical coordinates only the
            // lowest index survives, which is the one the tie rule would choose anyway.
            HashSet<(double X, double Y)> seen = new();
            List<IndexedShot> indexed = new(shots.Count);

            for (int i = 0; i < shots.Count; i++)
            {
                Shot shot = shots[i];

                if (!double.IsFinite(shot.UtmX) ||
                    !double.IsFinite(shot.UtmY) ||
                    !seen.Add((shot.UtmX, shot.UtmY)))
                {
                    continue;
                }

                indexed.Add(new IndexedShot(shot, i));
            }

            _tree = indexed.ToArray();
            Arrange(_tree, 0, _tree.Length, 0);
        }

        public Shot FindNearest(AssignableRow row)
        {
            // Seeding with the first shot means a row with non-finite coordinates, or a first shot
            // whose distance is NaN, skips the search and receives shots[0].
            IndexedShot nearest = _first;
            double nearestDistanceSquared = DistanceSquared(row, nearest.Shot);

            if (_tree.Length > 0 &&
                double.IsFinite(row.UtmX) &&
                double.IsFinite(row.UtmY) &&
                !double.IsNaN(nearestDistanceSquared))
            {
                Search(_tree,
                       0,
                       _tree.Length,
                       0,
                       row,
                       ref nearest,
                       ref nearestDistanceSquared);
            }

            return nearest.Shot;
        }

        private static void Arrange(IndexedShot[] shots,
                                    int start,
                                    int end,
                                    int depth)
        {
            int length = end - start;

            if (length <= 1)
            {
                return;
            }

            // Depth parity picks the axis, with even depths on X and odd depths on Y; this must
            // match splitsOnX in Search.
            Array.Sort(shots,
                       start,
                       length,
                       (depth & 1) == 0 ? XComparer : YComparer);

            // For start 0 and end 5 the median is 2, so ranges [0,2) and [3,5) are arranged next
            // while element 2 stays as the node.
            int median = start + (length / 2);
            Arrange(shots, start, median, depth + 1);
            Arrange(shots, median + 1, end, depth + 1);
        }

        private static void Search(IndexedShot[] tree,
                                   int start,
                                   int end,
                                   int depth,
                                   AssignableRow row,
                                   ref IndexedShot nearest,
                                   ref double nearestDistanceSquared)
        {
            if (start >= end)
            {
                return;
            }

            int median = start + ((end - start) / 2);
            IndexedShot candidate = tree[median];
            double candidateDistanceSquared = DistanceSquared(row, candidate.Shot);

            // The lower source row wins exact-distance ties, independent of
            // the order in which the kd-tree reaches those candidates.
            if (candidateDistanceSquared < nearestDistanceSquared ||
                (candidateDistanceSquared == nearestDistanceSquared &&
                 candidate.SourceIndex < nearest.SourceIndex))
            {
                nearest = candidate;
                nearestDistanceSquared = candidateDistanceSquared;
            }

            bool splitsOnX = (depth & 1) == 0;
            double axisDelta = splitsOnX
                               ? row.UtmX - candidate.Shot.UtmX
                               : row.UtmY - candidate.Shot.UtmY;

            int firstStart;
            int firstEnd;
            int secondStart;
            int secondEnd;

            // Descend first into the half on the row's side of the splitting plane, where a close
            // shot is likeliest, so the best distance shrinks early and prunes more.
            if (axisDelta <= 0.0)
            {
                firstStart = start;
                firstEnd = median;
                secondStart = median + 1;
                secondEnd = end;
            }
            else
            {
                firstStart = median + 1;
                firstEnd = end;
                secondStart = start;
                secondEnd = median;
            }

            Search(tree,
                   firstStart,
                   firstEnd,
                   depth + 1,
                   row,
                   ref nearest,
                   ref nearestDistanceSquared);

            // The far half can hold a closer shot only if the squared gap to the plane is within
            // the best squared distance; for example, row X 5, node X 3 and best 9 give 4 ≤ 9, so
            // that half is searched. Using ≤ keeps equal-distance shots reachable for the tie
            // rule.
            if ((axisDelta * axisDelta) <= nearestDistanceSquared)
            {
                Search(tree,
                       secondStart,
                       secondEnd,
                       depth + 1,
                       row,
                       ref nearest,
                       ref nearestDistanceSquared);
            }
        }

        private static readonly IComparer<IndexedShot> XComparer = new AxisComparer(true);
        private static readonly IComparer<IndexedShot> YComparer = new AxisComparer(false);

        private sealed class AxisComparer : IComparer<IndexedShot>
        {
            private readonly bool _useX;

            public AxisComparer(bool useX)
            {
                _useX = useX;
            }

            /// <summary>
            /// Ordering by the axis, then the other axis, then source index makes the order total,
            /// so the unstable Array.Sort lays out the same input the same way every time.
            /// </summary>
            public int Compare(IndexedShot left, IndexedShot right)
            {
                double leftAxis = _useX ? left.Shot.UtmX : left.Shot.UtmY;
                double rightAxis = _useX ? right.Shot.UtmX : right.Shot.UtmY;
                int axisComparison = leftAxis.CompareTo(rightAxis);

                if (axisComparison != 0)
                {
                    return axisComparison;
                }

                double leftOtherAxis = _useX ? left.Shot.UtmY : left.Shot.UtmX;
                double rightOtherAxis = _useX ? right.Shot.UtmY : right.Shot.UtmX;
                int otherAxisComparison = leftOtherAxis.CompareTo(rightOtherAxis);

                return otherAxisComparison != 0
                    ? otherAxisComparison
                    : left.SourceIndex.CompareTo(right.SourceIndex);
            }
        }
    }
}
