/*
 * An immutable log line: the constructor sets the four given values, the init-only setters keep
 * them fixed, and each new instance gets its own Id.
 */
using MITEVEX.Models.EngineModels.Algos.Execution;

namespace MITEVEX.Models.DTO.Algo.Execution;

/// <summary>
/// One line of an algo's log.
/// </summary>
public record AlgoLogEntryDTO
{
    public AlgoLogEntryDTO(DateTime dateTimeUTC, AlgoEventType algoEventType, string entry, string algoGuid)
    {
        DateTimeUTC = dateTimeUTC;
        AlgoEventType = algoEventType;
        Entry = entry;
        AlgoGuid = algoGuid;
    }

    public DateTime DateTimeUTC { get; init; }
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Returns the UTC time unchanged, with no conversion to local time.
    /// </summary>
    public DateTime DateTime => DateTimeUTC;
    public AlgoEventType AlgoEventType { get; init; }
    public string Entry { get; init; }
    public string AlgoGuid { get; init; }
}
