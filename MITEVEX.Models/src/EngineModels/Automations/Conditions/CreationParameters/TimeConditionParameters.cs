/*
 * A condition tied to one UTC moment, which describes itself in words for the automation's short
 * message.
 */
namespace MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;

/// <summary>
/// Met once the clock passes ConditionTimeUtc.
/// </summary>
public class TimeConditionParameters : IConditionParameters
{
    public ConditionType ConditionType => ConditionType.TimeBased;

    public DateTime ConditionTimeUtc { get; set; }

    /// <summary>
    /// Custom format strings: hours and minutes, then day, month and year. The separators follow
    /// the current culture.
    /// </summary>
    public string GetShortMessage() => $"Time is greater than {ConditionTimeUtc:HH:mm} on {ConditionTimeUtc:dd/MM/yyyy} UTC";
}
