/*
 * States of an order. Active and New equal Open (2); PartialFill, PartiallyFilled and
 * PartiallyFilledOpen equal PartFilled (3); Complete equals Filled, and Created equals Received.
 * The values from Default (10) to Triggered (24) are all distinct.
 */
namespace MITEVEX.Models.EngineModels
{
    public enum OrderState
    {
        Unknown = 0,
        Received = 1,
        Open = 2,
        PartFilled = 3,
        Filled = 4,
        Untriggered = 5,
        Rejected = 6,
        Cancelling = 7,
        Cancelled = 8,
        Closed = 9,

        // Names other parts of the program give these values, and values only they use.
        Active = Open,
        New = Open,
        PartialFill = PartFilled,
        PartiallyFilled = PartFilled,
        Complete = Filled,
        Created = Received,
        Default = 10,
        InPlay = 11,
        Action = 12,
        Entering = 13,
        InPlayMonitored = 14,
        ClosePlaythrough = 15,
        Trashed = 16,
        Ready = 17,
        Routed = 18,
        Accepted = 19,
        OrderBook = 20,
        Terminal = 21,
        AllCancelled = 22,
        PartiallyFilledOpen = PartFilled,
        /// <summary>
        /// Unlike PartiallyFilledOpen, this is its own value, not PartFilled.
        /// </summary>
        PartiallyFilledClosed = 23,
        Triggered = 24
    }
}
