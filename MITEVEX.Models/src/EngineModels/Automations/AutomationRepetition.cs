/*
 * Whether an automation fires once only, or on every occurrence limited per second, minute, hour
 * or day.
 */
namespace MITEVEX.Models.EngineModels.Automations
{
    public enum AutomationRepetition
    {
        OnceOnly = 0,
        EveryOccuranceLimitSecond = 1,
        EveryOccuranceLimitMinute = 2,
        EveryOccuranceLimitHour = 3,
        EveryOccuranceLimitDay = 4
    }
}
