namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// OrderbookQuantityCurrencyType takes its values from here, so renumbering changes that enum
    /// too.
    /// </summary>
    public enum CurrencyType
    {
        None = 0,
        BaseCurrency = 1,
        QuoteCurrency = 2,
        SettlementCurrency = 3,
        Contracts = 4,
        UserCurrency = 5,
        MultiplierCurrency = 6,
    }
}
