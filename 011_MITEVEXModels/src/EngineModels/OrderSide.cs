namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Buy and Sell match BuySell numerically. The open and close sides have no BuySell
    /// counterpart.
    /// </summary>
    public enum OrderSide
    {
        None = 0,
        Buy = 1,
        Sell = 2,
        OpenLong = 3,
        CloseLong = 4,
        OpenShort = 5,
        CloseShort = 6
    }
}
