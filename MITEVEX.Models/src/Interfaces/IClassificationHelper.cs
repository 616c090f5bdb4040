/*
 * Maps a symbol string to its CoinClassification, synchronously.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces
{
	public interface IClassificationHelper
	{
		CoinClassification GetCoinClassification(string symbol);
	}
}
