/*
 * Chart theme choice; Light has ordinal zero, so it is the default.
 */
namespace MITEVEX.TradingView;

public enum TradingViewTheme
{
    Light,

    Dark,
}
