/*
 * Status entry for one active subscription, adding a currency type to the response fields.
 */
namespace MITEVEX.Engine.NewDelhi;

public class SubscriptionStatusResponse : SubscriptionResponse
{
    public string? CurrencyType
    {
        get;
        set;
    }
}
