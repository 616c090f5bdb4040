namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// None is zero, so an unset option kind is neither call nor put.
    /// </summary>
    public enum OptionKind
    {
        None = 0,
        Call = 1,
        Put = 2
    }
}
