using Microsoft.Extensions.Logging;
using TEMImage.Features.LineIntervals.Domain.Calculations;
using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Shared.Calculations;

namespace TEMImage.Features.LineIntervals.Domain.UseCases.Implementations;

/// <summary>
/// Divides a track at the moments the vessel's lag (the receiver relative to the towing vessel) has built up to the nominal lag distance.
/// Where no raw GPS position survives for a stretch of track, that stretch falls back to heading-change division, using the stored heading.
/// </summary>
/// <param name="logger">Logger that records how a track was divided, and how often the heading fallback was needed.</param>
public sealed class DrivingDirectionLineDivision(ILogger<DrivingDirectionLineDivision> logger) : ILineDivisionAlgorithm
{
    // The widest angle by which a point may trail its line before turn-approach absorption stops.
    private const double ForwardProgressLimitDegrees = 90;

    /// <inheritdoc />
    public LineDivisionMethod Method => LineDivisionMethod.DrivingDirection;

    /// <inheritdoc />
    public IReadOnlyList<LineInterval> Divide(IReadOnlyList<TrackPoint> track, LineDivisionSettings settings)
    {
        ArgumentNullException.ThrowIfNull(track);
        ArgumentNullException.ThrowIfNull(settings);
        List<LineInterval> intervals = [];
        int runCount = 0;
        int headingFallbackRunCount = 0;
        // Each run between position gaps wider than MaxGapMeters is divided on its own, so no line
        // spans a gap.
        foreach (IReadOnlyList<TrackPoint> run in SplitAtGaps(track, settings.MaxGapMeters))
        {
            runCount++;
            IReadOnlyList<TrackSegment> lines;
            // The projection-zone path takes priority; the flat-earth path is used only when there
            // is no zone and every point in the run has raw positions.
            if (settings.NominalLagDistanceMeters is { } nominalLagMeters && settings.Epsg is { } zone)
            {
                double?[] lagTrack = LagDisplacementCalculator.Calculate(run, zone);
                // The buffer lowers the threshold below the nominal lag. For example, a nominal
                // lag of 50 m with a 5 m buffer splits at 45 m.
                double lagThreshold = nominalLagMeters - settings.LagDisplacementBufferMeters;
                lines = TurnSegmentation.SegmentIntoLinesByDisplacement(
                    run,
                    lagTrack,
                    lagThreshold,
                    settings.MinLineLengthMeters);
            }
            else if (settings.NominalLagDistanceMeters is { } nominalLagMeters2 && ToFlatEarthMeters(run) is { } flatEarth)
            {
                // Without a projection zone the lag history is taken from the raw receiver positions
                // in a local flat-earth plane; the nominal distance and the buffer are handed to the
                // segmentation, which needs no zone or projection library.
                lines = TurnSegmentation.SegmentIntoLinesByLagDisplacement(
                    flatEarth,
                    nominalLagMeters2,
                    settings.LagDisplacementBufferMeters,
                    settings.MinLineLengthMeters);
            }
            else
            {
                // Runs are counted as fallbacks only when a lag distance was configured; without
                // one, heading change is the intended method.
                if (settings.NominalLagDistanceMeters is not null)
                {
                    headingFallbackRunCount++;
                }

                lines = HeadingChangeSegmentation(run, settings);
            }

            foreach (TrackSegment line in lines)
            {
                intervals.Add(new LineInterval(run[line.StartIndex].Time, run[line.EndIndex].Time));
            }
        }

        // This label reflects the settings only; runs that fell back are counted separately in the
        // log.
        string strategy = settings.NominalLagDistanceMeters is null
            ? "heading change"
            : settings.Epsg is null ? "lag history" : "lag displacement";
        logger.LogDebug(
            "Divided a track of {PointCount} fixes into {LineCount} lines across {RunCount} continuous runs using {Strategy} ({HeadingFallbackRunCount} runs fell back to heading change for lack of raw GPS)",
            track.Count,
            intervals.Count,
            runCount,
            strategy,
            headingFallbackRunCount);
        return intervals;
    }

    private static IReadOnlyList<TrackSegment> HeadingChangeSegmentation(
        IReadOnlyList<TrackPoint> run,
        LineDivisionSettings settings)
    {
        IReadOnlyList<TrackSegment> lines = TurnSegmentation.SegmentIntoLines(
            run,
            settings.SustainDistanceMeters,
            settings.MinLineLengthMeters,
            settings.TurnThresholdDegrees);

        return AbsorbTurnApproaches(run, lines, ForwardProgressLimitDegrees);
    }

    /// <summary>
    /// Converts a run's raw receiver positions into metres in a local flat-earth plane.
    /// </summary>
    /// <remarks>
    /// Uses the equirectangular approximation around the run's first point, so no projection zone is needed.
    /// </remarks>
    /// <param name="run">A continuous run of track points in acquisition order.</param>
    /// <returns>One <c>(x, y)</c> pair in metres per point, or <see langword="null"/> when any point has no raw receiver position.</returns>
    private static (double X, double Y)[]? ToFlatEarthMeters(IReadOnlyList<TrackPoint> run)
    {
        if (run.Count == 0)
        {
            // An empty run gives an empty array rather than null, so it does not count as a
            // heading fallback.
            return [];
        }

        if (run[0].RawLat is not { } latitude0 || run[0].RawLon is not { } longitude0)
        {
            return null;
        }

        // The cosine of the first latitude shrinks the eastward scale towards the poles.
        double eastScale = Math.Cos(latitude0 * Math.PI / 180);
        (double X, double Y)[] flatEarth = new (double X, double Y)[run.Count];
        for (int i = 0; i < run.Count; i++)
        {
            if (run[i].RawLat is not { } latitude || run[i].RawLon is not { } longitude)
            {
                // A single missing raw position makes the whole run fall back; the run is never
                // partly converted.
                return null;
            }

            // One degree of latitude is taken as 111,320 m.
            flatEarth[i] = ((longitude - longitude0) * eastScale * 111320, (latitude - latitude0) * 111320);
        }

        return flatEarth;
    }

    private static IEnumerable<IReadOnlyList<TrackPoint>> SplitAtGaps(
        IReadOnlyList<TrackPoint> track,
        double maxGap)
    {
        int runStart = 0;
        // The gap test uses projected UtmX and UtmY, even when division later uses raw positions.
        for (int i = 1; i < track.Count; i++)
        {
            if (UtmCalculations.Distance(track[i - 1].UtmX, track[i - 1].UtmY, track[i].UtmX, track[i].UtmY) > maxGap)
            {
                yield return Slice(track, runStart, i);
                runStart = i;
            }
        }

        // An empty track yields no runs, and Divide returns no intervals.
        if (track.Count > 0)
        {
            yield return Slice(track, runStart, track.Count);
        }
    }

    private static IReadOnlyList<TrackPoint> Slice(IReadOnlyList<TrackPoint> track, int start, int end)
    {
        return track.Skip(start).Take(end - start).ToList();
    }

    /// <summary>
    /// Extends each line over the turn approach shrunk off its flanks, while the track keeps moving forward.
    /// </summary>
    /// <remarks>
    /// Walking the neighbouring points along the line's own direction recovers the flank without a sample-spacing assumption, and stops the moment
    /// the vessel stops going forward. A line never grows into the previous line's points or past the start of the next one. The first line is then
    /// stretched back to the start of the run and the last line forward to its end.
    /// </remarks>
    /// <param name="run">A continuous run of track points in acquisition order.</param>
    /// <param name="lines">The sustained lines, in order, non-overlapping, and covering separate stretches of <paramref name="run"/>.</param>
    /// <param name="forwardLimitDegrees">The widest angle by which a point may still trail its line before the extension stops.</param>
    /// <returns>The same lines, each widened over turn approach its own direction still explains.</returns>
    private static IReadOnlyList<TrackSegment> AbsorbTurnApproaches(
        IReadOnlyList<TrackPoint> run,
        IReadOnlyList<TrackSegment> lines,
        double forwardLimitDegrees)
    {
        if (lines.Count == 0)
        {
            return lines;
        }

        List<TrackSegment> widened = new(lines.Count);
        // floor is the previous widened line's end, so a line can grow back only to the point just
        // after it.
        int floor = -1;
        for (int li = 0; li < lines.Count; li++)
        {
            int start = lines[li].StartIndex;
            int end = lines[li].EndIndex;

            // A line is extended along its own direction, and only while the vessel keeps going forward.
            if (TurnSegmentation.ChordBearing(run[start], run[end]) is { } lineBearing)
            {
                while (start > floor + 1 && RunsAlong(run, start - 1, start, lineBearing, forwardLimitDegrees))
                {
                    start--;
                }

                // Forward growth stops one point before the next line's original start.
                int limit = li == lines.Count - 1 ? run.Count - 1 : lines[li + 1].StartIndex - 1;
                while (end < limit && RunsAlong(run, end, end + 1, lineBearing, forwardLimitDegrees))
                {
                    end++;
                }
            }

            widened.Add(new TrackSegment(start, end));
            floor = end;
        }

        // The first and last lines are stretched to the run's ends regardless of bearing, so the
        // run's edges always belong to a line.
        widened[0] = new TrackSegment(0, widened[0].EndIndex);
        widened[^1] = new TrackSegment(widened[^1].StartIndex, run.Count - 1);
        return widened;
    }

    private static bool RunsAlong(IReadOnlyList<TrackPoint> run, int from, int to, double bearing, double threshold)
    {
        if (TurnSegmentation.ChordBearing(run[from], run[to]) is not { } chordBearing)
        {
            // A pair with no bearing does not stop the extension.
            return true;
        }

        // A threshold of 90° accepts any step that is not moving backwards relative to the line.
        return Math.Abs(TurnSegmentation.SignedAngleDifference(bearing, chordBearing)) <= threshold;
    }
}
