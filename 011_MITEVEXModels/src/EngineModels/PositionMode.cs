namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// None is zero, so an unset mode is neither one-way nor hedge.
    /// </summary>
    public enum PositionMode
    {
        None = 0,
        Oneway = 1,
        Hedge = 2,
    }
}
