/*
 * Yields null for a null or empty sequence, true when every element is true, else false (null
 * elements count as not true); any exception is logged and yields null.
 */
namespace MITEVEX.ViewModels.VirtualDataGrid;

public class Aggregators
{
    public static bool? BoolAllTrueAggregator(IEnumerable<bool?> values)
    {
        try
        {
            if (values is null || !values.Any()) { return null; }

            return values.All(x => x == true) ? true : false;
        }
        catch (Exception ex)
        {
            MITEVEX.Utilities.GlobalServices.Logger.LogErrorMessageOnce(ex.Message, nameof(BoolAllTrueAggregator));
            return null;
        }
    }
}
