using System;
using System.Collections.Generic;
using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Shared.Calculations;

namespace TEMImage.Features.LineIntervals.Domain.Calculations;

/// <summary>
/// Splits a recorded track into survey lines at its turns.
///
/// A change in track bearing counts as a turn only when the chords over the sustain distance
/// before and after a point both show it, so the result does not depend on how densely the
/// track was sampled. The sustain windows are found with a two-pointer walk over the cumulative
/// travel.
///
/// Pure domain: deterministic, side-effect free, no I/O or framework dependencies.
/// </summary>
public static class TurnSegmentation
{
    /// <summary>
    /// Default heading change that counts as a turn. Never compared point-to-point: the heading
    /// before and after the candidate is the bearing over the sustain distance.
    /// </summary>
    public const double DefaultTurnThresholdDegrees = 15d;

    /// <summary>Lower bound on the sustain window.</summary>
    private const double MinBaselineMeters = 1e-06;

    /// <summary>
    /// Chord length at or below which a bearing is not defined; keeps a duplicate point from
    /// reporting an arbitrary heading.
    /// </summary>
    private const double MinChordMeters = 1e-9;

    private const double RadiansToDegrees = 180d / Math.PI;

    /// <summary>
    /// Splits a track into contiguous turn-defined segments over the track's sequence of fixes.
    /// </summary>
    /// <param name="points">Track points in their recorded order.</param>
    /// <param name="sustainDistanceMeters">
    /// Arc length over which the heading each side of a candidate turn is measured.
    /// </param>
    /// <param name="minLineLengthMeters">
    /// Minimum segment length; shorter segments are merged into a neighbour.
    /// </param>
    /// <param name="turnThresholdDegrees">
    /// Sustained heading change that is a turn. Non-finite values fall back to the 15°
    /// default; finite values are clamped to [0°, 180°].
    /// </param>
    /// <returns>
    /// Segments ordered along the track.
    /// </returns>
    public static IReadOnlyList<TrackSegment> Segment(
        IReadOnlyList<TrackPoint> points,
        double sustainDistanceMeters,
        double minLineLengthMeters,
        double turnThresholdDegrees = DefaultTurnThresholdDegrees)
    {
        ArgumentNullException.ThrowIfNull(points);

        int count = points.Count;
        if (count == 0)
            return Array.Empty<TrackSegment>();

        // Two points cannot define a heading change; nothing to split.
        if (count <= 2)
            return Array.AsReadOnly(new[] { new TrackSegment(0, count - 1) });

        // The sustain floor keeps both window walks from treating every point as its own window
        // when a zero, negative or NaN distance is passed.
        double sustain = double.IsFinite(sustainDistanceMeters) && sustainDistanceMeters > MinBaselineMeters
            ? sustainDistanceMeters
            : MinBaselineMeters;
        // Zero disables the length rule: every segment is at least zero metres long, so nothing is
        // merged.
        double minLength = double.IsFinite(minLineLengthMeters) && minLineLengthMeters > 0d
            ? minLineLengthMeters
            : 0d;
        // A threshold of 180° can never be exceeded, since the deviation is at most 180°, so no
        // point is ever a split.
        double threshold = double.IsFinite(turnThresholdDegrees)
            ? Math.Clamp(turnThresholdDegrees, 0d, 180d)
            : DefaultTurnThresholdDegrees;

        double[] travelled = CumulativeTravel(points);
        List<int> splitIndices = FindSplitIndices(points, travelled, sustain, threshold);
        List<TrackSegment> segments = BuildSegments(splitIndices, count);
        // Splitting runs before merging, so a split that leaves a short piece is kept only if
        // merging does not absorb it.
        List<TrackSegment> merged = MergeShortSegments(segments, travelled, minLength);

        return merged.AsReadOnly();
    }

    /// <summary>
    /// Splits a track into survey lines: the runs of points between turns. Every point whose
    /// sustained heading change exceeds the threshold is a turning point and belongs to no line;
    /// runs shorter than the minimum length are dropped.
    /// </summary>
    /// <param name="points">Track points in their recorded order.</param>
    /// <param name="sustainDistanceMeters">Arc length over which headings are measured.</param>
    /// <param name="minLineLengthMeters">Minimum survey-line length.</param>
    /// <param name="turnThresholdDegrees">
    /// Sustained heading change that is a turn. Non-finite values fall back to the 15°
    /// default; finite values are clamped to [0°, 180°].
    /// </param>
    /// <returns>Lines ordered along the track.</returns>
    public static IReadOnlyList<TrackSegment> SegmentIntoLines(
        IReadOnlyList<TrackPoint> points,
        double sustainDistanceMeters,
        double minLineLengthMeters,
        double turnThresholdDegrees = DefaultTurnThresholdDegrees)
    {
        ArgumentNullException.ThrowIfNull(points);

        int count = points.Count;
        if (count == 0)
            return Array.Empty<TrackSegment>();

        if (count <= 2)
            return Array.AsReadOnly(new[] { new TrackSegment(0, count - 1) });

        double sustain = double.IsFinite(sustainDistanceMeters) && sustainDistanceMeters > MinBaselineMeters
            ? sustainDistanceMeters
            : MinBaselineMeters;
        double minLength = double.IsFinite(minLineLengthMeters) && minLineLengthMeters > 0d
            ? minLineLengthMeters
            : 0d;
        double threshold = double.IsFinite(turnThresholdDegrees)
            ? Math.Clamp(turnThresholdDegrees, 0d, 180d)
            : DefaultTurnThresholdDegrees;

        double[] travelled = CumulativeTravel(points);
        int[] backWindowStarts = BackWindowStarts(travelled, sustain);
        int[] forwardWindowEnds = ForwardWindowEnds(travelled, sustain);

        bool[] turning = new bool[count];
        for (int i = 0; i < count; i++)
        {
            double? deviation = SustainedTurnAt(
                points,
                travelled,
                backWindowStarts[i],
                i,
                forwardWindowEnds[i],
                sustain);
            // A point without a full window on both sides, including the first and last sustain
            // distance of the track, is never turning.
            turning[i] = deviation is { } d && d > threshold;
        }

        // Unlike Segment, turning points are removed from the lines rather than shared between
        // neighbours.
        return SegmentByTurning(count, turning, travelled, minLength);
    }

    /// <summary>
    /// Splits a track into survey lines by lag displacement: for each position, the distance to
    /// the point on the track that lies the nominal lag behind it in arc length. On a straight run
    /// that distance equals the lag; in a turn it shrinks. A position whose displacement falls
    /// below the lag minus the buffer is a turning point and belongs to no line.
    /// </summary>
    /// <param name="rawPositions">The recorded positions in their recorded order.</param>
    /// <param name="nominalLagMeters">Arc length behind each position at which it is compared.</param>
    /// <param name="bufferMeters">Allowed shortfall of the displacement below the lag.</param>
    /// <param name="minLineLengthMeters">
    /// Minimum survey-line length; shorter runs are dropped.
    /// </param>
    /// <returns>Lines ordered along the track.</returns>
    public static IReadOnlyList<TrackSegment> SegmentIntoLinesByLagDisplacement(
        IReadOnlyList<(double X, double Y)> rawPositions,
        double nominalLagMeters,
        double bufferMeters,
        double minLineLengthMeters)
    {
        ArgumentNullException.ThrowIfNull(rawPositions);

        int count = rawPositions.Count;
        if (count == 0)
            return Array.Empty<TrackSegment>();

        if (count <= 2)
            return Array.AsReadOnly(new[] { new TrackSegment(0, count - 1) });

        double lag = double.IsFinite(nominalLagMeters) && nominalLagMeters > 0d
            ? nominalLagMeters
            : 0d;
        // The corridor may be negative when the buffer exceeds the lag, and then no position can
        // be turning. A lag of 200 with a buffer of 20 marks as turning any position less than 180
        // m from its lagged point.
        double corridor = lag - (double.IsFinite(bufferMeters) ? bufferMeters : 0d);
        double minLength = double.IsFinite(minLineLengthMeters) && minLineLengthMeters > 0d
            ? minLineLengthMeters
            : 0d;

        double[] cumulativeRaw = CumulativeRawTravel(rawPositions);

        // A position is turning where its displacement from the lagged point falls short of the
        // corridor; positions before a full lag has been travelled are never turning.
        bool[] turning = new bool[count];
        for (int i = 0; i < count; i++)
        {
            double? displacement = LagDisplacementAt(rawPositions, cumulativeRaw, i, lag);
            turning[i] = displacement is { } d && d < corridor;
        }

        return SegmentByTurning(count, turning, cumulativeRaw, minLength);
    }

    /// <summary>
    /// Splits a track into survey lines from precomputed displacements: a point whose
    /// displacement is below <paramref name="threshold"/> is a turning point; a point without a
    /// displacement is not.
    /// </summary>
    public static IReadOnlyList<TrackSegment> SegmentIntoLinesByDisplacement(
        IReadOnlyList<TrackPoint> points,
        double?[] displacements,
        double threshold,
        double minLineLengthMeters)
    {
        ArgumentNullException.ThrowIfNull(points);
        ArgumentNullException.ThrowIfNull(displacements);

        int count = points.Count;
        if (count == 0)
            return Array.Empty<TrackSegment>();

        if (count <= 2)
            return Array.AsReadOnly(new[] { new TrackSegment(0, count - 1) });

        bool[] turning = new bool[count];
        for (int i = 0; i < count; i++)
            turning[i] = displacements[i] is { } d && d < threshold;

        double[] travelled = CumulativeTravel(points);
        return SegmentByTurning(count, turning, travelled, minLineLengthMeters);
    }

    /// <summary>
    /// Distance from the position at <paramref name="index"/> to the point on the track that lies
    /// <paramref name="nominalLag"/> behind it in arc length, interpolated along the segment that
    /// holds that mark; null when the lag is not positive or a full lag has not been travelled.
    /// </summary>
    private static double? LagDisplacementAt(
        IReadOnlyList<(double X, double Y)> rawPositions,
        double[] cumulativeRaw,
        int index,
        double nominalLag)
    {
        if (nominalLag <= 0d)
            return null;
        // The lagged mark is an arc length, not an index, so it can fall between two recorded
        // positions.
        double offset = cumulativeRaw[index] - nominalLag;
        if (offset < 0d)
            return null;
        // The first index at or past the mark; the segment holding it ends there. With cumulative
        // 0, 10, 25 and a mark of 18, upper is 2 and phase is (18 − 10) / 15.
        int upper = LowerBoundInCumulative(cumulativeRaw, offset);
        int segmentEnd = Math.Max(0, upper - 1);
        (double X, double Y) lag;
        if (upper >= rawPositions.Count)
        {
            lag = rawPositions[rawPositions.Count - 1];
        }
        else
        {
            double span = cumulativeRaw[upper] - cumulativeRaw[segmentEnd];
            // Repeated positions give a zero span; phase 0 takes the earlier position instead of
            // dividing by zero.
            double phase = span > MinChordMeters
                ? (offset - cumulativeRaw[segmentEnd]) / span
                : 0d;
            var before = rawPositions[segmentEnd];
            var after = rawPositions[upper];
            lag = (
                before.X + (phase * (after.X - before.X)),
                before.Y + (phase * (after.Y - before.Y)));
        }

        var position = rawPositions[index];
        return UtmCalculations.Distance(position.X, position.Y, lag.X, lag.Y);
    }

    private static double[] CumulativeRawTravel(IReadOnlyList<(double X, double Y)> positions)
    {
        var travelled = new double[positions.Count];
        for (int i = 1; i < positions.Count; i++)
        {
            double distance = UtmCalculations.Distance(
                positions[i - 1].X,
                positions[i - 1].Y,
                positions[i].X,
                positions[i].Y);
            // A non-finite step adds nothing, so the cumulative array stays ascending for the
            // binary search.
            travelled[i] = travelled[i - 1] + (double.IsFinite(distance) ? distance : 0d);
        }

        return travelled;
    }

    /// <summary>
    /// Returns the first index whose value is not below the given value, or the array length when
    /// every value is below it.
    /// </summary>
    private static int LowerBoundInCumulative(double[] sortedAscending, double value)
    {
        int lower = 0;
        int upper = sortedAscending.Length;
        while (lower < upper)
        {
            int middle = lower + ((upper - lower) >> 1);
            if (sortedAscending[middle] < value)
                lower = middle + 1;
            else
                upper = middle;
        }

        return lower;
    }

    /// <summary>Adds the segment as a line only when it is at least <paramref name="minLength"/>.</summary>
    private static void AddIfLine(List<TrackSegment> lines, int start, int end, double[] travelled, double minLength)
    {
        var segment = new TrackSegment(start, end);
        // Lengths are arc lengths along the track, so a meandering run counts its full travel, not
        // its end-to-end span.
        if (SegmentLength(segment, travelled) >= minLength)
            lines.Add(segment);
    }

    /// <summary>Collects every run of non-turning points that is long enough as a line.</summary>
    private static IReadOnlyList<TrackSegment> SegmentByTurning(
        int count,
        bool[] turning,
        double[] travelled,
        double minLength)
    {
        var lines = new List<TrackSegment>();
        int runStart = -1;
        for (int i = 0; i < count; i++)
        {
            if (!turning[i])
            {
                if (runStart < 0)
                    runStart = i;
                continue;
            }

            if (runStart >= 0)
            {
                // A run ends at the point before the turn, so the turning point itself belongs to
                // no line.
                AddIfLine(lines, runStart, i - 1, travelled, minLength);
                runStart = -1;
            }
        }

        if (runStart >= 0)
            AddIfLine(lines, runStart, count - 1, travelled, minLength);

        // No line survived: fall back to one run over the whole track rather than no line at all.
        if (lines.Count == 0 && count > 0)
            lines.Add(new TrackSegment(0, count - 1));

        return lines.AsReadOnly();
    }

    /// <summary>
    /// Bearing of travel from one fix to the next, degrees in [0, 360), atan2(Δeast, Δnorth).
    /// Only differences between bearings feed the turn test.
    /// </summary>
    internal static double BearingDegrees(double fromX, double fromY, double toX, double toY)
    {
        double degrees = Math.Atan2(toX - fromX, toY - fromY) * RadiansToDegrees;
        return degrees < 0d ? degrees + 360d : degrees;
    }

    /// <summary>
    /// Signed change from <paramref name="fromDegrees"/> to <paramref name="toDegrees"/>,
    /// normalised to (−180°, 180°]. The sign is the turn's direction.
    /// </summary>
    internal static double SignedAngleDifference(double fromDegrees, double toDegrees)
    {
        // The C# remainder keeps the sign of the dividend, so difference lies in (−360°, 360°)
        // before folding. From 350° to 10° gives −340, folded to +20.
        double difference = (toDegrees - fromDegrees) % 360d;
        if (difference <= -180d)
            return difference + 360d;
        if (difference > 180d)
            return difference - 360d;
        return difference;
    }

    /// <summary>
    /// Bearing of travel from one fix to the next, or null when the chord is too short for
    /// atan2 to be meaningful.
    /// </summary>
    internal static double? ChordBearing(TrackPoint from, TrackPoint to)
    {
        // Written as a negated greater-than so a NaN distance also yields null.
        return !(UtmCalculations.Distance(from.UtmX, from.UtmY, to.UtmX, to.UtmY) > MinChordMeters)
            ? null
            : BearingDegrees(from.UtmX, from.UtmY, to.UtmX, to.UtmY);
    }

    private static double[] CumulativeTravel(IReadOnlyList<TrackPoint> points)
    {
        var travelled = new double[points.Count];
        for (int i = 1; i < points.Count; i++)
        {
            double distance = UtmCalculations.Distance(
                points[i - 1].UtmX,
                points[i - 1].UtmY,
                points[i].UtmX,
                points[i].UtmY);
            // Kept in step with CumulativeRawTravel, since both feed the same window and length
            // rules.
            travelled[i] = travelled[i - 1] + (double.IsFinite(distance) ? distance : 0d);
        }

        return travelled;
    }

    private static List<int> FindSplitIndices(IReadOnlyList<TrackPoint> points, double[] travelled, double sustain, double threshold)
    {
        int[] backWindowStarts = BackWindowStarts(travelled, sustain);
        int[] forwardWindowEnds = ForwardWindowEnds(travelled, sustain);

        var candidates = new List<int>();
        int firstPeakInRun = -1;   // first maximal index of the run being merged
        int lastPeakInRun = -1;    // last maximal index (ties extend it)
        double runMaximum = 0d;
        // Starts at −2 so that index 1, the first index tested, is never taken as continuing a
        // run.
        int lastCandidate = -2;

        // The endpoints are skipped because a split at the first index would produce an empty
        // first segment.
        for (int index = 1; index < points.Count - 1; index++)
        {
            var deviation = SustainedTurnAt(
                points,
                travelled,
                backWindowStarts[index],
                index,
                forwardWindowEnds[index],
                sustain);
            if (deviation is null || deviation.Value <= threshold)
                continue;

            double value = deviation.Value;
            // Consecutive indices over the threshold form one run and yield a single split at its
            // peak.
            if (index != lastCandidate + 1)
            {
                // A re-crossing after a gap: finish the previous run first.
                if (firstPeakInRun >= 0)
                    candidates.Add(PeakSplit(firstPeakInRun, lastPeakInRun));
                runMaximum = value;
                firstPeakInRun = index;
                lastPeakInRun = index;
            }
            else if (value > runMaximum)
            {
                // Strictly higher than every earlier point of the run; collapse onto this index.
                runMaximum = value;
                firstPeakInRun = index;
                lastPeakInRun = index;
            }
            else if (value == runMaximum)
            {
                // On a plateau the peak span extends to this index.
                lastPeakInRun = index;
            }

            lastCandidate = index;
        }

        if (firstPeakInRun >= 0)
            candidates.Add(PeakSplit(firstPeakInRun, lastPeakInRun));

        return candidates;
    }

    private static int PeakSplit(int firstPeak, int lastPeak)
    {
        // On a plateau the split lies at the lower middle of the tied span; for peaks 4..7 it is
        // 5. The long avoids overflow of the sum.
        long midpoint = (long)firstPeak + (lastPeak - firstPeak) / 2;
        return (int)midpoint;
    }

    /// <summary>
    /// The change in track bearing at <paramref name="index"/> when both chords of its sustain
    /// window show it, or null when either window does not span the full sustain or a chord is
    /// too short for atan2.
    /// </summary>
    private static double? SustainedTurnAt(
        IReadOnlyList<TrackPoint> points,
        double[] travelled,
        int backIndex,
        int index,
        int endIndex,
        double sustain)
    {
        // Window ends come from the precomputed arrays; near either end of the track they cannot
        // reach the full sustain, so those points are not judged.
        if (travelled[index] - travelled[backIndex] < sustain)
            return null;   // backward range ran off the track
        if (travelled[endIndex] - travelled[index] < sustain)
            return null;   // forward range ran off the track

        double? before = ChordBearing(points[backIndex], points[index]);
        double? after = ChordBearing(points[index], points[endIndex]);
        if (before is null || after is null)
            return null;

        // Only the magnitude is compared, so a left turn and a right turn count alike.
        return Math.Abs(SignedAngleDifference(before.Value, after.Value));
    }

    /// <summary>
    /// For every index, the largest start index whose arc length up to that index is still at
    /// least <paramref name="sustain"/> — the start of the backward sustain window.
    /// </summary>
    private static int[] BackWindowStarts(double[] travelled, double sustain)
    {
        var starts = new int[travelled.Length];
        int start = 0;
        for (int end = 0; end < travelled.Length; end++)
        {
            // The start moves forward only while the window stays at least sustain long, so each
            // index is passed once and the walk is linear.
            while (start + 1 <= end && travelled[end] - travelled[start + 1] >= sustain)
                start++;
            starts[end] = start;
        }

        return starts;
    }

    /// <summary>
    /// For every index, the first index whose arc length ahead reaches
    /// <paramref name="sustain"/>, capped at the last index — the end of the forward sustain
    /// window.
    /// </summary>
    private static int[] ForwardWindowEnds(double[] travelled, double sustain)
    {
        int last = travelled.Length - 1;
        var ends = new int[travelled.Length];
        int end = 0;
        for (int start = 0; start < travelled.Length; start++)
        {
            // The end pointer never moves backward, since windows of later starts end no earlier.
            if (end < start)
                end = start;
            // Stops at the last index even when the full sustain is not reached; SustainedTurnAt
            // then rejects that window.
            while (end < last && travelled[end] - travelled[start] < sustain)
                end++;
            ends[start] = end;
        }

        return ends;
    }

    private static List<TrackSegment> BuildSegments(List<int> splits, int count)
    {
        var segments = new List<TrackSegment>(splits.Count + 1);
        int start = 0;
        foreach (int split in splits)
        {
            // Each split index starts the next segment, so consecutive segments do not share a
            // point. Splits are ascending and never 0, so no segment is empty.
            segments.Add(new TrackSegment(start, split - 1));
            start = split;
        }

        segments.Add(new TrackSegment(start, count - 1));
        return segments;
    }

    private static List<TrackSegment> MergeShortSegments(
        List<TrackSegment> segments,
        double[] travelled,
        double minLength)
    {
        // While any segment is shorter than the minimum, the shortest one (the earliest on a tie)
        // is merged into its shorter neighbour; the head and tail only have the one neighbour.
        while (segments.Count > 1)
        {
            int shortestIndex = -1;
            // Each pass merges one segment, so at most count − 1 passes run and the loop ends with
            // one segment at worst.
            double shortest = double.MaxValue;
            for (int i = 0; i < segments.Count; i++)
            {
                double length = SegmentLength(segments[i], travelled);
                if (length < minLength && length < shortest)
                {
                    shortest = length;
                    shortestIndex = i;
                }
            }

            if (shortestIndex < 0)
                break;

            int neighbourIndex;
            if (shortestIndex == 0)
                neighbourIndex = 1;
            else if (shortestIndex == segments.Count - 1)
                neighbourIndex = shortestIndex - 1;
            else
            {
                double before = SegmentLength(segments[shortestIndex - 1], travelled);
                double after = SegmentLength(segments[shortestIndex + 1], travelled);
                // On equal neighbours the earlier one absorbs the short segment.
                neighbourIndex = after < before ? shortestIndex + 1 : shortestIndex - 1;
            }

            int low = Math.Min(shortestIndex, neighbourIndex);
            int high = Math.Max(shortestIndex, neighbourIndex);
            // The merged segment runs from the lower start to the higher end, keeping the segments
            // contiguous.
            segments[low] = new TrackSegment(segments[low].StartIndex, segments[high].EndIndex);
            segments.RemoveAt(high);
        }

        return segments;
    }

    private static double SegmentLength(TrackSegment segment, double[] travelled)
        => travelled[segment.EndIndex] - travelled[segment.StartIndex];
}
