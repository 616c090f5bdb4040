/*
 * Holds one coin's display currency, name, classification and NAV for filtering. The constructor
 * sets the values, and Update later replaces all four at once, so a single item can be reused when
 * its data refreshes.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

public sealed class CoinFilterItem<TKey>(string displayCurrency, string coin, CoinClassification classification, decimal nav)
{
    public string DisplayCurrency { get; private set; } = displayCurrency;
    public string Coin { get; private set; } = coin;
    public CoinClassification Classification { get; private set; } = classification;
    public decimal Nav { get; private set; } = nav;

    public void Update(string displayCurrency, string coin, CoinClassification classification, decimal nav)
    {
        DisplayCurrency = displayCurrency;
        Coin = coin;
        Classification = classification;
        Nav = nav;
    }

}
