namespace VirtualGrid.Common;

/// <summary>
/// Values are signed around 0, so the sign gives the direction and the size gives the strength.
/// </summary>
public enum Sentiment
{
    NegativeHigh = -2,
    NegativeLow = -1,
    Neutral = 0,
    PositiveLow = 1,
    PositiveHigh = 2
}
