namespace MITEVEX.Models.EngineModels.Algos.Execution
{
    /// <summary>
    /// Debug is 7, the last value, so value order does not track severity.
    /// </summary>
    public enum AlgoEventType
    {
        State = 0,
        Feedback = 1,
        Info = 2,
        Warning = 3,
        Exception = 4,
        TradeFeedback = 5,
        FeedbackSnapshot = 6,
        Debug = 7,

        // Names other parts of the program give these values, and values only they use.
        Information = Info,
        DEBUG = Debug,
        // The engine logs a trade's feedback as TradeNotification; the feedback view filters it as TradeFeedback.
        TradeNotification = TradeFeedback,
        IndicatorsUpdate = 9,
        AlgoEvent = 10
    }
}
