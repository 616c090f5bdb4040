namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// Each member takes its CurrencyType value, so casting either way keeps the meaning for these
    /// four.
    /// </summary>
    public enum OrderbookQuantityCurrencyType
    {
        BaseCurrency = CurrencyType.BaseCurrency,
        QuoteCurrency = CurrencyType.QuoteCurrency,
        UserCurrency = CurrencyType.UserCurrency,
        Contracts = CurrencyType.Contracts,

        // Names other parts of the program give these values, and values only they use.
        User = UserCurrency,
        Base = BaseCurrency,
        Quote = QuoteCurrency,
        SecondValue = 7
    }
}
