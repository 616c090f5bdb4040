/*
 * Holds a nullable percentage for one row that Update can replace; no member uses TKey.
 */
namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

public sealed class LiquidationFilterItem<TKey>
{
    public LiquidationFilterItem(decimal? percentage)
    {
        Percentage = percentage;
    }
    
    public decimal? Percentage { get; private set; }

    public void Update(decimal? percentage)
    {
        Percentage = percentage;
    }
}
