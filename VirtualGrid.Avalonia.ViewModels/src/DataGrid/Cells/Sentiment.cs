namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Cells
{
    /// <summary>
    /// A value indicating how strongly the sentiment of a column's value.
    /// </summary>
    public enum Sentiment
    {
        /// <summary>
        /// The column should be indicated with negative, low sentiment
        /// i.e. some sort of negative sentiment that is not catastrophic or urgent.
        /// </summary>
        NegativeLow = -1,

        /// <summary>
        /// The column should be indicated with negative high sentiment
        /// i.e. a negative sentiment that may be urgency or strong negative value
        /// </summary>
        NegativeHigh = -2,

        /// <summary>
        /// The column should be indicated with neutral sentiment
        /// </summary>
        Neutral = 0,

        /// <summary>
        /// The column should be indicated with a positive, moderate sentiment
        /// </summary>
        PositiveLow = +1,

        /// <summary>
        /// The column should be indicated with strong positive sentiment
        /// </summary>
        PositiveHigh = +2,
    }
}
