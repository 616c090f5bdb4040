/*
 * Kinds of currency or unit. Many aliases share the first values; for example, User, UserChosen
 * and UserBaseCurrency all equal UserCurrency (5), so they compare equal.
 */
namespace MITEVEX.Models.EngineModels
{
    public enum CurrencyType
    {
        None = 0,
        /// <summary>
        /// OrderbookQuantityCurrencyType copies BaseCurrency, QuoteCurrency, UserCurrency and
        /// Contracts from here, so renumbering them changes it too.
        /// </summary>
        BaseCurrency = 1,
        QuoteCurrency = 2,
        SettlementCurrency = 3,
        Contracts = 4,
        UserCurrency = 5,
        MultiplierCurrency = 6,

        // Names other parts of the program give these values, and values only they use.
                UserBaseCurrency = UserCurrency,
        Base = BaseCurrency,
        Quote = QuoteCurrency,
        User = UserCurrency,
        ContractCurrency = Contracts,
        UnknownCurrencyType = None,
        Undefined = None,
        Contract = Contracts,
        Multiplier = MultiplierCurrency,
        IN_esMultiplierUnit = MultiplierCurrency,
        InBaseCurrency = BaseCurrency,
        InQuoteCurrency = QuoteCurrency,
        Quantity = 7,
        UserChosen = UserCurrency,
        FundingCurrency = 9,
        ForeignCurrency = 10,
        Percentage = 11,
        Fiat = 12,
        USDC = 13,
        Primary = 14,
        InstrumentMultiplier = 15
    }
}
