/*
 * Reads custom balances synchronously and refreshes them through a separate asynchronous call.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Models.Interfaces
{
	public interface ICustomBalanceSWExchange
	{

		List<CustomBalance> GetCustomBalances();

		Task RefreshCustomBalances();
	}
}
