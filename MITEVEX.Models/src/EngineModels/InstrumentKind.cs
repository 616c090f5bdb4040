namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Coarser than InstrumentKindSW, which splits perps and futures into inverse, linear and
    /// quanto.
    /// </summary>
    public enum InstrumentKind
    {
        None = 0,
        Spot = 1,
        Margin = 2,
        Future = 3,
        Perp = 4,
        Option = 5,

        // Names other parts of the program give these values, and values only they use.
        CDFut = Future,
        Perpetual = Perp,
        PerpetualContract = Perp,
        PerpetualFuture = Perp,
        SpotPair = Spot,
        ExpiringFuture = Future,
        PERP = Perp,
        FUTURE = Future,
                perpetual = Perp,
        Crypto = Spot,
        CryptoCurrency = Spot,
        FiatCurrency = Spot,
        Unsupported = 9,
        Fiat = Spot,
        PremiumIndex = 11,
        SpotIndex = 12,
        ExpiringOption = 13,
        Index = 14
    }
}
