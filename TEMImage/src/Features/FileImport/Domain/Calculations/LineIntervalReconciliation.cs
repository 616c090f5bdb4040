/*
 * Reconciles line time windows parsed from a file with the stored windows, and returns the
 * accepted windows, the restated ones, the widened stored ones, the renumberings and the blocking
 * issues. Each parsed window is checked in order: its start and end, whether it restates a line,
 * overlap with stored lines, overlap with windows accepted earlier in this call, and reuse of its
 * number. Widening and renumbering change the stored and parsed Line objects in place, so callers
 * see the new times and numbers on the same instances. Parsed order matters, because each window
 * is judged against those accepted before it.
 */
using TEMImage.Features.FileImport.Domain.Entities;

namespace TEMImage.Features.FileImport.Domain.Calculations;

public static class LineIntervalReconciliation
{
    /// <summary>
    /// Makes parsed line windows non-overlapping with each other and with the
    /// stored lines. A window overlapping a line of the same number widens
    /// that line; one overlapping a line of another number is rejected; a new
    /// window whose number is already in use is renumbered.
    /// </summary>
    /// <param name="parsed">Complete line windows parsed from a measurement file.</param>
    /// <param name="existing">Already accepted windows.</param>
    public static LineReconciliationResult Reconcile(
        IReadOnlyList<Line> parsed,
        IReadOnlyList<Line> existing)
    {
        var accepted = new List<Line>();
        var restatements = new List<Line>();
        var narrowedExisting = new List<Line>();
        var renumberings = new List<string>();
        var blockingIssues = new List<string>();

        // Renumbered lines take numbers above every number already in use.
        var nextFreeNumber = 1;
        foreach (var line in existing)
            nextFreeNumber = Math.Max(nextFreeNumber, line.LineNumber + 1);
        foreach (var line in parsed)
            nextFreeNumber = Math.Max(nextFreeNumber, line.LineNumber + 1);

        foreach (var candidate in parsed)
        {
            // Reversed or zero-length windows are reported and dropped, so a window whose end
            // equals its start is blocked.
            if (candidate.EndTime <= candidate.StartTime)
            {
                blockingIssues.Add(
                    $"Line {candidate.LineNumber}: end {candidate.EndTime:u} is not after start {candidate.StartTime:u}.");
                continue;
            }

            // A window fully contained by a same-numbered line already handled in this call is
            // skipped silently, with no report.
            if (IsRestatement(candidate, accepted) || IsRestatement(candidate, narrowedExisting) ||
                IsRestatement(candidate, restatements))
                continue;

            // The first overlapping stored line in list order decides the case, whatever its
            // number.
            var overlapping = FindOverlap(candidate, existing) ?? FindOverlap(candidate, narrowedExisting);
            if (overlapping is not null)
            {
                if (overlapping.LineNumber != candidate.LineNumber)
                {
                    blockingIssues.Add(OverlapError(candidate, overlapping, "stored line"));
                    continue;
                }

                if (Covers(overlapping, candidate))
                {
                    restatements.Add(overlapping);
                    continue;
                }

                // The stored line is widened in place to the union of both windows, e.g. stored
                // 10:00-10:10 and candidate 10:05-10:20 give 10:00-10:20. It is listed in
                // narrowedExisting only once, however many candidates widen it.
                overlapping.StartTime = Min(overlapping.StartTime, candidate.StartTime);
                overlapping.EndTime = Max(overlapping.EndTime, candidate.EndTime);
                if (!narrowedExisting.Contains(overlapping))
                    narrowedExisting.Add(overlapping);
                continue;
            }

            // Different-numbered overlaps are searched first, so such a conflict blocks the window
            // before any same-numbered accepted line could be widened.
            var overlappingAccepted =
                accepted.FirstOrDefault(line => line.LineNumber != candidate.LineNumber && Overlaps(line, candidate)) ??
                FindOverlap(candidate, accepted);
            if (overlappingAccepted is not null)
            {
                if (overlappingAccepted.LineNumber != candidate.LineNumber)
                {
                    blockingIssues.Add(OverlapError(candidate, overlappingAccepted, "line"));
                    continue;
                }

                overlappingAccepted.StartTime = Min(overlappingAccepted.StartTime, candidate.StartTime);
                overlappingAccepted.EndTime = Max(overlappingAccepted.EndTime, candidate.EndTime);
                continue;
            }

            // This is reached only when nothing overlaps, so a reused number on a separate window
            // gets a fresh number and the candidate object itself is changed.
            if (existing.Any(line => line.LineNumber == candidate.LineNumber) ||
                accepted.Any(line => line.LineNumber == candidate.LineNumber))
            {
                var original = candidate.LineNumber;
                var renumbered = nextFreeNumber++;
                renumberings.Add(
                    $"Line {original} ({candidate.StartTime:u} - {candidate.EndTime:u}) renumbered to {renumbered}: " +
                    $"the number is already used by another time window.");
                candidate.LineNumber = renumbered;
            }

            accepted.Add(candidate);
        }

        return new LineReconciliationResult(accepted, restatements, narrowedExisting, renumberings, blockingIssues);
    }

    // A candidate is a restatement when a line of the same number already
    // contains its whole window.
    private static bool IsRestatement(Line candidate, IReadOnlyList<Line> accepted) =>
        accepted.Any(line => line.LineNumber == candidate.LineNumber &&
                             line.StartTime <= candidate.StartTime && line.EndTime >= candidate.EndTime);

    private static Line? FindOverlap(Line candidate, IReadOnlyList<Line> lines) =>
        lines.FirstOrDefault(line => Overlaps(line, candidate));

    /// <summary>
    /// The test includes both ends, so windows that only touch, such as one ending at 10:05 and one
    /// starting at 10:05, count as overlapping.
    /// </summary>
    private static bool Overlaps(Line first, Line second) =>
        first.StartTime <= second.EndTime && second.StartTime <= first.EndTime;

    private static bool Covers(Line outer, Line inner) =>
        outer.StartTime <= inner.StartTime && outer.EndTime >= inner.EndTime;

    private static string OverlapError(Line candidate, Line other, string otherKind) =>
        $"Line {candidate.LineNumber} ({candidate.StartTime:u} - {candidate.EndTime:u}) overlaps {otherKind} {other.LineNumber} " +
        $"({other.StartTime:u} - {other.EndTime:u}); two lines cannot own the same time.";

    /// <summary>
    /// On equal times the first argument is returned.
    /// </summary>
    private static DateTime Min(DateTime first, DateTime second) => first <= second ? first : second;
    private static DateTime Max(DateTime first, DateTime second) => first >= second ? first : second;
}
