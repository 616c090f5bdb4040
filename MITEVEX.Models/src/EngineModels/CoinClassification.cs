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

        // Names other parts of the program give these values, and values only they use.
        Unknown = None,
        ReserveToken = 7,
        EthereumToken = 8,
        NonAccreditedToken = 9,
        VaultShare = 10,
        NonAccreditedAsset = 11,
        AccreditedAsset = 12,
        CRYPTO_INDEX = 13,
        CRYPTO_CURRENCY = 14,
        CRYPTO_PLATFORM = 15,
        CRYPTO_APPLICATION = 16,
        CRYPTO_ETF = 17,
        EQUITY_ETF = 18
    }
}
