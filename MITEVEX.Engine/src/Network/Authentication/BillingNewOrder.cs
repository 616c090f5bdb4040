namespace MITEVEX.Engine.Network.Authentication;

/// <summary>
/// An order placed on an exchange, as billing logs it. No caller reads its fields.
/// </summary>
public class BillingNewOrder
{
}
