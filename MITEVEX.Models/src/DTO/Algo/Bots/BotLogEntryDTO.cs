using System.Text.Json.Serialization;
using MITEVEX.Models.EngineModels.Algos.Bots;

namespace MITEVEX.Models.DTO.Algo.Bots;

/// <summary>
/// One line of a bot's log. Entry holds the text, or the JSON of the DTO its type names.
/// </summary>
public class BotLogEntryDTO
{
    public Guid BotGuid { get; set; }
    public DateTime DateTimeUTC { get; set; }

    [JsonIgnore]
    public DateTime DateTime => DateTimeUTC.ToLocalTime();

    public BotLogEntryType BotLogEntryType { get; set; }
    public string Entry { get; set; } = "";
}
