namespace MITEVEX.Engine.Network.Authentication;

/// <summary>
/// Billing's answer to a batch of completed orders. No caller reads its fields.
/// </summary>
public class UpdateCompletedOrdersResult
{
}
