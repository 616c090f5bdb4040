/*
 * Marks a scale algo order as open, filled or off book.
 */
namespace MITEVEX.ViewModels.ViewModels.Charts;

public enum SwScaleAlgoOrderType
{
    Open,
    Filled,
    OffBook
}
