/*
 * Gives HTX a currency converter with no logic of its own, passing the bob and service package to
 * the shared converter.
 */
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Models;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Exchanges.HTX
{
	public class HTXCurrencyConverter : ExchangeCurrencyConverter
	{
		public HTXCurrencyConverter(IEngineBob bob, IEngineExchangeServicePackage exchangeServicePackage) : base(bob, exchangeServicePackage)
		{
		}
	}
}
