namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// None is zero, so an unset option kind is neither call nor put.
    /// </summary>
    public enum OptionKind
    {
        None = 0,
        Call = 1,
        Put = 2,

        // Names other parts of the program give these values, and values only they use.
        none = None
    }
}
