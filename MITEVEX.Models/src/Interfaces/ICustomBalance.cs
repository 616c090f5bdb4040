using System;

namespace MITEVEX.Models.Interfaces
{
	public interface ICustomBalance
	{
		public Guid CustomBalanceId { get; }

		/// <summary>
		/// When not null, balance will be priced in a currency (FIAT or Cryptocurrency).
		/// </summary>
		public string? CoinGeckoId { get; }

		public string Symbol { get; }

		public string Name { get; }

		/// <summary>
		/// The amount is in units of Symbol. It is priced only when CoinGeckoId is set.
		/// </summary>
		public decimal CoinBalance { get; }

		public string Description { get; }
	}
}
