namespace VirtualGrid.Common;

/// <summary>
/// Values are signed around 0, so the sign gives the direction and the size gives the strength.
/// </summary>
public enum Sentiment
{
    /// <summary>
    /// Negative high sentiment, i.e. a negative sentiment that may be urgency or strong negative
    /// value.
    /// </summary>
    NegativeHigh = -2,

    /// <summary>
    /// Negative, low sentiment, i.e. some sort of negative sentiment that is not catastrophic or
    /// urgent.
    /// </summary>
    NegativeLow = -1,

    /// <summary>
    /// Neutral sentiment.
    /// </summary>
    Neutral = 0,

    /// <summary>
    /// A positive, moderate sentiment.
    /// </summary>
    PositiveLow = 1,

    /// <summary>
    /// Strong positive sentiment.
    /// </summary>
    PositiveHigh = 2,

    // The names other parts of the program use for the same five levels.
    None = Neutral,
    Default = Neutral,
    Unknown = Neutral,
    Positive = PositiveLow,
    Negative = NegativeLow,
    MinorNegative = NegativeLow,
    VeryNegative = NegativeHigh,
    Great = PositiveHigh,
    Caution = NegativeLow,
    Bad = NegativeHigh,
    Warning = NegativeLow,
    Error = NegativeHigh,
    Severe = NegativeHigh,
    Bullish = PositiveLow,
    Bearish = NegativeLow,
    VeryBearish = NegativeHigh,
    Greener = PositiveLow,
    Redder = NegativeLow,
    VeryLow = NegativeHigh,
    Low = NegativeLow,
    High = PositiveLow,
    VeryHigh = PositiveHigh,
}
