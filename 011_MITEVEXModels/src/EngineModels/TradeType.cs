namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Cancel is 3 here but 0 in TradeConfirmationKind, so do not cast between them.
    /// </summary>
    public enum TradeType
    {
        Unknown = 0,
        Place = 1,
        Amend = 2,
        Cancel = 3,
    }
}
