namespace MITEVEX.Engine.Network.Authentication;

/// <summary>
/// The billing account's statement over a date range. No caller reads its fields.
/// </summary>
public class Statement
{
}
