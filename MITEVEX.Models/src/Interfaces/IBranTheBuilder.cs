/*
 * Asks asynchronously whether a wallet address or account number has signed the Ixnoren builder
 * code for a site and exchange, and builds a URL for signing it from a key, an optional secret and
 * an optional third entry.
 */
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces
{
	public interface IBranTheBuilder
	{
		/// <summary>
		/// The nullable bool allows three outcomes: true, false or null.
		/// </summary>
		Task<bool?> HasSignedIxnorenBuilderCode(ExchangeSite site, ExchangeName exchange, string walletAddressOrAccountNumber);

		Task<string> GenerateSignBuilderCodeUrl(ExchangeName exchangeName, string key, string secret = "", string thirdEntry = "");
	}
}
