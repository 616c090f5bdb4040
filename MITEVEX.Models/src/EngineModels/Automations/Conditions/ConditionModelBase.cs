using System.Text.Json.Serialization;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;

namespace MITEVEX.Models.EngineModels.Automations.Conditions;

/// <summary>
/// One condition of an automation and the readings taken while it was watched. Saved and sent as
/// its concrete kind.
/// </summary>
[JsonDerivedType(typeof(LastPriceBasedConditionModel), nameof(LastPriceBasedConditionModel))]
[JsonDerivedType(typeof(BBOBasedConditionModel), nameof(BBOBasedConditionModel))]
[JsonDerivedType(typeof(SweepPriceConditionModel), nameof(SweepPriceConditionModel))]
[JsonDerivedType(typeof(TimeBasedConditionModel), nameof(TimeBasedConditionModel))]
public abstract class ConditionModelBase
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";

    [JsonIgnore]
    public abstract IConditionParameters ParameterBase { get; }

    [JsonIgnore]
    public ConditionType Type => ParameterBase.ConditionType;

    public List<ConditionStateSnapshot> ConditionStateSnapshots { get; init; } = new();

    public string GetShortMessage() => ParameterBase.GetShortMessage();
}

/// <summary>
/// A reading of a condition: how far it was from being met (0 when met).
/// </summary>
public class ConditionStateSnapshot
{
    public DateTime SnapshotTimeStampUtc { get; set; } = DateTime.UtcNow;
    public decimal? DistanceToConditionMet { get; set; }
}

/// <summary>
/// A price condition on one instrument.
/// </summary>
public abstract class PriceOverTimeBasedConditionModel : ConditionModelBase
{
    public PriceOverTimeConditionParameterBase Parameters { get; set; }
    public SWInstrumentDTO Instrument { get; set; }

    public override IConditionParameters ParameterBase => Parameters;
}

public class LastPriceBasedConditionModel : PriceOverTimeBasedConditionModel
{
}

public class BBOBasedConditionModel : PriceOverTimeBasedConditionModel
{
    [JsonIgnore]
    public BBOPriceConditionParameters BBOPriceParameters => (BBOPriceConditionParameters)Parameters;
}

public class SweepPriceConditionModel : PriceOverTimeBasedConditionModel
{
    [JsonIgnore]
    public SweepPriceConditionParameters SweepPriceParameters => (SweepPriceConditionParameters)Parameters;
}

public class TimeBasedConditionModel : ConditionModelBase
{
    public TimeConditionParameters Parameters { get; set; }
    public DateTime? LastConditionMetTimeUtc { get; set; }

    public override IConditionParameters ParameterBase => Parameters;
}
