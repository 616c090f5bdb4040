/*
 * Holds a fixed display name and decimal value for one price grouping choice.
 */
namespace MITEVEX.ViewModels.ViewModels.Orderbook
{
	public class PriceGroupingViewModel : MITEVEX.Core.ViewModels.ViewModels.ViewModelBase
	{
		public PriceGroupingViewModel(
			string name,
			decimal value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; }
		public decimal Value { get; }
	}
}
