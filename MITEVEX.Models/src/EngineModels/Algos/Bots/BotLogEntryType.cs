namespace MITEVEX.Models.EngineModels.Algos.Bots
{
    /// <summary>
    /// BotLegFeedback is 8, after UpdatedFill, so values do not group feedback kinds.
    /// </summary>
    public enum BotLogEntryType
    {
        BotInfo = 0,
        BotFeedback = 1,
        TradeFeedback = 2,
        Info = 3,
        Warning = 4,
        Exception = 5,
        NewFill = 6,
        UpdatedFill = 7,
        BotLegFeedback = 8,

        // Names other parts of the program give these values, and values only they use.
        BotLog_Info = Info,
        BotLog_Warning = Warning,
        BotLog_Exception = Exception,
        BotLog_NewFill = NewFill,
        BotLog_UpdatedFill = UpdatedFill
    }
}
