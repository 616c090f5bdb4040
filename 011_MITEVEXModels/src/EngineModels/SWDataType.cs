namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Balances is zero, so an unset value means Balances, not none.
    /// </summary>
    public enum SWDataType
    {
        Balances = 0,
        Positions = 1,
        Orders = 2
    }
}
