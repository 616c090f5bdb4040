/*
 * Row type for one log entry, stored under the table name Logs. Text fields default to empty, and
 * Exception may be null.
 */
using TEMImage.Shared.Database.Attributes;

namespace TEMImage.Shared.Database.Tables;

[Table( Name = "Logs" )]
public class LogTable
{
    public DateTime Time { get; set; }

    public string Level { get; set; } = "";

    public string Source { get; set; } = "";

    public string Message { get; set; } = "";

    [Column( NotNull = false )]
    public string? Exception { get; set; }
}
