/*
 * Pairs an asynchronous UpdateCoins with a synchronous GetCoins and a HasCoinsPopulated flag. Fiat
 * currencies, paged market coins and query searches capped by maximumResults are returned
 * asynchronously.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.Interfaces
{
	public interface ICoinGeckoBob
	{
		bool HasCoinsPopulated { get; }

		Task UpdateCoins();

		List<CoinGeckoCoin> GetCoins();

		Task<List<CoinGeckoCoin>> GetFiatCurrencies();

		Task<CoinGeckoMarketCoinPage> GetMarketCoins(int page, int perPage);

		Task<List<CoinGeckoMarketCoin>> SearchMarketCoins(string query, int maximumResults);
	}
}
