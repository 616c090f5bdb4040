/*
 * Names the shell shortcuts for opening views, DMA actions and tab navigation.
 */
namespace MITEVEX.ViewModels.ViewModels;

public enum ShellShortcut
{
    Exposures,
    Balances,
    Positions,
    Orders,
    Algos,
    Automations,
    Dma,
    NewDma,
    SelectOrCreateDma,
    Watchlist,
    NextTab,
    PreviousTab,
    KeyFileManager,
}
