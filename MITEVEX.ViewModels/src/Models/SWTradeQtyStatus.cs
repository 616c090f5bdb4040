namespace MITEVEX.ViewModels.Models;

/// <summary>
/// None is the zero value, so an unset status reads as None.
/// </summary>
public enum SWTradeQtyStatus
{
    None,
    Good,
    Warning,
    MaxSizeWarning,
    Error,

    // The ticket's name for a quantity not yet checked.
    NotValidated = None
}
