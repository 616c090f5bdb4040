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
    }
}
