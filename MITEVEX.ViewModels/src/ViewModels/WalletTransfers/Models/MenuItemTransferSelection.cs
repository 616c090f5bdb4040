using MITEVEX.Core.ViewModels.ViewModels.Common;

namespace MITEVEX.ViewModels.ViewModels.WalletTransfers.Models;

/// <summary>
/// Represents the association between a wallet transfer selection and the menu item used to select it.
/// </summary>
public class MenuItemTransferSelection(SubAccountTransferSelection transferSelection, MenuItemViewModel menuItem)
{
    /// <summary>
    /// Gets the wallet transfer selection.
    /// </summary>
    public SubAccountTransferSelection TransferSelection { get; } = transferSelection;

    /// <summary>
    /// Gets the menu item used to render the transfer selection.
    /// </summary>
    public MenuItemViewModel MenuItem { get; } = menuItem;
}
