using System.Text.Json.Serialization;
using MITEVEX.Models.DTO.Algo.Bots.Legs;
using MITEVEX.Models.DTO.Algo.Bots.Spreader;

namespace MITEVEX.Models.DTO.Algo.Bots;

/// <summary>
/// A bot's parameters: its legs, keyed by BotLegGuid, and what each kind of bot adds. Saved and
/// sent as its concrete kind.
/// </summary>
[JsonDerivedType(typeof(BotParametersDTO), nameof(BotParametersDTO))]
[JsonDerivedType(typeof(SpreaderBotParametersDTO), nameof(SpreaderBotParametersDTO))]
public record BotParametersDTO
{
    public Dictionary<Guid, BotLegParameterDTO> BotLegParameters { get; set; } = new();
}
