namespace BriveZa.DevTools.ViewModels;

/// <summary>
/// The tables the SW exchanges dev tool can show for the selected exchange.
/// </summary>
public enum DevToolsSWExchangesViews
{
    None,
    AccountInstruments,
    SWExchangeSubscriptions
}
