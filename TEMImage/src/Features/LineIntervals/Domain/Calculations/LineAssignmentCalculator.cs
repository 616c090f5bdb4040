using TEMImage.Features.LineIntervals.Domain.Entities;
using TEMImage.Shared.Calculations;

namespace TEMImage.Features.LineIntervals.Domain.Calculations;

/// <summary>
/// Puts each row on the line whose time interval holds the row's time, and measures its profile
/// coordinate as the distance driven along that line since the line's first row. Rows outside
/// every interval stay unassigned.
/// </summary>
public static class LineAssignmentCalculator
{
    public static IReadOnlyList<LineAssignment> Assign(IReadOnlyList<AssignableRow> rows, IReadOnlyList<AssignedLine> lines)
    {
        var assignments = new List<LineAssignment>(rows.Count);
        var lastOnLine = new Dictionary<long, (AssignableRow Row, double Coordinate)>();

        foreach (var row in rows.OrderBy(row => row.Time).ThenBy(row => row.Id))
        {
            var line = lines.FirstOrDefault(line => line.Interval.StartTime <= row.Time && row.Time <= line.Interval.EndTime);
            if (line is null)
                continue;

            double coordinate = lastOnLine.TryGetValue(line.LineId, out var previous)
                ? previous.Coordinate + UtmCalculations.Distance(previous.Row.UtmX, previous.Row.UtmY, row.UtmX, row.UtmY)
                : 0.0;
            lastOnLine[line.LineId] = (row, coordinate);
            assignments.Add(new LineAssignment(row.Id, line.LineId, line.LineNumber, coordinate));
        }

        return assignments;
    }
}
