namespace MITEVEX.Engine.Network.Authentication;

/// <summary>
/// A served rule that changes how an exchange's error message is treated. No caller reads its fields.
/// </summary>
public class ExchangeErrorOverride
{
}
