using MITEVEX.Core.Utilities;

namespace MITEVEX.Models.EngineModels.Automations;

public static class AutomationStateExtensions
{
    /// <summary>
    /// The state's first-declared name in words: WaitingForRepetitionTimeToLapse gives "Waiting
    /// For Repetition Time To Lapse", and Running gives "Monitoring".
    /// </summary>
    public static string ToNiceName(this AutomationState state) => state.SeparateOnCapitalLetters();
}
