namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Net is a fourth side alongside Long and Short. None is unset.
    /// </summary>
    public enum PositionSide
    {
        None = 0,
        Long = 1,
        Short = 2,
        Net = 3,
    }
}
