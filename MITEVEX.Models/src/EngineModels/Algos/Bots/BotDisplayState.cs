namespace MITEVEX.Models.EngineModels.Algos.Bots
{
    /// <summary>
    /// Matches AlgorithmDisplayState member for member, with the same numbers.
    /// </summary>
    public enum BotDisplayState
    {
        None = 0,
        Displayed = 1,
        Archived = 2,
        Delete = 3,

        // Names other parts of the program give these values, and values only they use.
        Creating = 4
    }
}
