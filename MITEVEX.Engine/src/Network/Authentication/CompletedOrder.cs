namespace MITEVEX.Engine.Network.Authentication;

/// <summary>
/// A logged order once it is done. No caller reads its fields.
/// </summary>
public class CompletedOrder
{
}
