namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Balances is zero, so an unset value means Balances, not none.
    /// </summary>
    public enum SWDataType
    {
        Balances = 0,
        Positions = 1,
        Orders = 2,

        // Names other parts of the program give these values, and values only they use.
        Position = Positions,
        BALANCE = Balances,
        POSITION = Positions,
        Balance = Balances
    }
}
