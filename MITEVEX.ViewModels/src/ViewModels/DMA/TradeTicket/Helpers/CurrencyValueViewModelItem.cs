/*
 * Observable pair of a nullable amount and its currency code that raises change notifications for
 * both properties.
 */
namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;

using CommunityToolkit.Mvvm.ComponentModel;

public partial class CurrencyValueViewModelItem : ObservableObject
{
    [ObservableProperty] private decimal? value;
    [ObservableProperty] private string currency;

    public CurrencyValueViewModelItem(decimal? value, string currency)
    {
        Value = value;
        Currency = currency;
    }
}
