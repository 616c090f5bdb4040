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
        Delete = 3
    }
}
