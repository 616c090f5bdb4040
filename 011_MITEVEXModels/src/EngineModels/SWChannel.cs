namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Members are grouped by topic, not by value. BobInfo (36), PublicRestRequestFeedback (37) and
    /// PublicRateLimits (41) sit among the public channels, so a new channel takes the next unused
    /// number, 42, not its neighbour's plus one.
    /// </summary>
    public enum SWChannel
    {
        None = 0,
        Currencies = 1,
        Instruments = 2,
        CurrencyConverterPrices = 3,
        BBOs = 4,
        FullOrderbookSnapshots = 5,
        FullOrderbookDeltas = 6,
        MarketCandles = 7,
        Prices = 8,
        TradeMetadata = 9,
        Trades = 10,
        BobInfo = 36,
        PublicRestRequestFeedback = 37,
        PublicRateLimits = 41,
        Balances = 11,
        Positions = 12,
        Orders = 13,
        Fills = 14,
        ReconFeedback = 15,
        AccountInstruments = 16,
        PrivateRateLimits = 17,
        SWExchangeInfo = 38,
        RequestorHealth = 39,
        PrivateRestRequestFeedback = 40,
        BotLogs = 18,
        BotInfo = 19,
        BotFeedback = 20,
        BotOrders = 21,
        BotOrderPlacementFeedback = 22,
        BotFeedbackSnapshots = 23,
        SpreadOrderbookSnapshots = 24,
        SpreaderBotCandles = 25,
        AlgoLogs = 26,
        AlgoInfo = 27,
        AlgoOrderPlacementFeedback = 28,
        AlgoOrders = 29,
        AlgoFeedback = 30,
        AutomationAddUpdateRemove = 31,
        AutomationFeedback = 32,
        AutomationConditionUpdate = 33,
        AutomationUpdate = 34,
        AutomationReadyStateChanged = 35
    }
}
