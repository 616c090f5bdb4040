/*
 * Represents one quantity row in a trading list, shown with the user's currency. The owner
 * supplies the command that removes the row.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MITEVEX.ViewModels.ViewModels.Trading;

using global::System.Windows.Input;

public partial class QuantityOrderbookQuantityViewModelItem : ObservableObject
{
    /// <summary>
    /// Quantity is nullable, so a row can exist without an amount.
    /// </summary>
    [ObservableProperty] private decimal? _quantity;
    /// <summary>
    /// This is a partial property rather than a field, so the generator supplies its change
    /// notification.
    /// </summary>
    [ObservableProperty] public partial string UserCurrency { get; set; }

    public QuantityOrderbookQuantityViewModelItem(decimal? quantity, string userCurrency, ICommand removeCommand)
    {
        RemoveCommand = removeCommand;
        Quantity = quantity;
        UserCurrency = userCurrency;
    }

    public ICommand RemoveCommand { get; }
}
