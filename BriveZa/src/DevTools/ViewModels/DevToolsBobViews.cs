namespace BriveZa.DevTools.ViewModels;

/// <summary>
/// The tables the Bobs dev tool can show for the selected bob.
/// </summary>
public enum DevToolsBobViews
{
    None,
    Currencies,
    Instruments,
    CC_Prices,
    CC_ExchRates,
    CC_Mappsings,
    CC_NotFound,
    Subscriptions
}
