namespace MITEVEX.Models.EngineModels.Algos.Execution
{
    /// <summary>
    /// Not marked [Flags], though ArchivedAndRemoved (3) equals Archived (1) | Removed (2).
    /// </summary>
    public enum AlgoChangedType
    {
        Added = 0,
        Archived = 1,
        Removed = 2,
        ArchivedAndRemoved = 3,

        // Names other parts of the program give these values, and values only they use.
        Add = Added
    }
}
