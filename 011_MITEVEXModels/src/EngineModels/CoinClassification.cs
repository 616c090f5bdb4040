namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Explicit numbers keep stored or serialised values stable if members are reordered.
    /// </summary>
    public enum CoinClassification
    {
        None = 0,
        BTC = 1,
        ETH = 2,
        Alts = 3,
        Stable = 4,
        Fiat = 5,
        NFT = 6,
    }
}
