using System.Text;

namespace MITEVEX.ViewModels.Services;

/// <summary>
/// Lays rows out as a plain-text table for the diagnostic dumps: one padded column per getter,
/// a header line and a rule under it.
/// </summary>
public static class TableFormatExtensions
{
    public static string FormatAsTable<T>(this IEnumerable<T> rows, (string Header, Func<T, string> Getter)[] columns)
    {
        var cells = rows.Select(row => columns.Select(column => column.Getter(row) ?? string.Empty).ToArray()).ToList();
        var widths = columns.Select((column, i) => cells.Select(cell => cell[i].Length).Prepend(column.Header.Length).Max()).ToArray();

        var builder = new StringBuilder();
        builder.AppendLine(string.Join(" | ", columns.Select((column, i) => column.Header.PadRight(widths[i]))));
        builder.AppendLine(string.Join("-+-", widths.Select(width => new string('-', width))));
        foreach (var cell in cells)
        {
            builder.AppendLine(string.Join(" | ", cell.Select((text, i) => text.PadRight(widths[i]))));
        }

        return builder.ToString();
    }
}
