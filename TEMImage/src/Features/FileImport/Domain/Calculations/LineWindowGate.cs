using TEMImage.Features.FileImport.Domain.Entities;

namespace TEMImage.Features.FileImport.Domain.Calculations;

/// <summary>
/// Where one record's GPS time falls: inside coverage imported earlier,
/// inside the reconciled lines, or outside both. Shared by the legacy and
/// TEM2GO importers, so every record's fate has exactly one definition.
/// </summary>
/// <remarks>The caller passes times UTC-normalized.</remarks>
public static class LineWindowGate
{
    /// <summary>Where one record's GPS time falls.</summary>
    public enum RecordFate
    {
        /// Inside new reconciled coverage.
        InsideNew,

        /// Inside coverage an earlier-processed file imported.
        InsideExisting,

        /// In neither: the caller decides.
        Outside,
    }

    /// <summary>
    /// Where <paramref name="time"/> falls: inside pre-existing file coverage
    /// (<see cref="RecordFate.InsideExisting"/>), inside reconciled coverage
    /// (<see cref="RecordFate.InsideNew"/>, with <paramref name="assignedLine"/>
    /// the first containing line in row order), or outside both.
    /// Pre-existing coverage is checked first.
    /// </summary>
    /// <param name="time">The record's GPS time, UTC-normalized.</param>
    /// <param name="lines">The reconciled lines in row order.</param>
    /// <param name="preImportCoverage">Time ranges of files committed BEFORE this one's batch began.</param>
    /// <param name="assignedLine">The first containing line in row order when the result is <see cref="RecordFate.InsideNew"/>.</param>
    public static RecordFate Classify(
        DateTime time,
        IReadOnlyList<Line> lines,
        IReadOnlyList<ImportedTimeRange> preImportCoverage,
        out Line? assignedLine)
    {
        // Always set, so the out value is null for every result except InsideNew.
        assignedLine = null;
        // Earlier-file coverage wins: a time inside both an earlier range and a new line is
        // InsideExisting, and no line is assigned.
        foreach (var range in preImportCoverage)
        {
            // Range ends are inclusive, so a record stamped exactly at a boundary is inside.
            if (time >= range.Start && time <= range.End)
                return RecordFate.InsideExisting;
        }

        // Lines should not overlap after reconciliation, but if they do, the first in row order
        // takes the record.
        foreach (var line in lines)
        {
            if (time >= line.StartTime && time <= line.EndTime)
            {
                assignedLine = line;
                return RecordFate.InsideNew;
            }
        }

        return RecordFate.Outside;
    }
}
