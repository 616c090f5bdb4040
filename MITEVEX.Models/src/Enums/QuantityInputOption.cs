namespace MITEVEX.Models.Enums
{
    /// <summary>
    /// Any is zero, so an unset option means Any.
    /// </summary>
    public enum QuantityInputOption
    {
        Any = 0,
        ExchangeCurrency = 1,
        UserCurrency = 2,

        // Names other parts of the program give these values, and values only they use.
        Both = Any,
        DefaultOnly = 3,
        AlternateOnly = 4
    }
}
