/*
 * A span of time given by a Start and an End.
 */
namespace MITEVEX.Models.EngineModels;

public class DateTimeGap
{
    public DateTime Start { get; set; }
    public DateTime End   { get; set; }
}
