using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces;

/// <summary>
/// Converts amounts between currencies through exchange prices.
/// </summary>
public interface ITheCurrencyConverter
{
    Task<CurrencyConversion> ConvertCurrency(string fromCurrency, string toCurrency, decimal? value, ExchangeName exchangeName, ExchangeSite site);
}
