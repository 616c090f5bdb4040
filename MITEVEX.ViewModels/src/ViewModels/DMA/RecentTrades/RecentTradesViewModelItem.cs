/*
 * Holds one trade row for display. It copies price, volume and side from a trade DTO, and takes
 * the increase or decrease flags and the price and quantity precisions from the caller. All
 * setters are private, so a row never changes after construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Models.EngineModels;
using System;

namespace MITEVEX.ViewModels.ViewModels.DMA.RecentTrades
{
    public partial class RecentTradesViewModelItem : ObservableObject
    {
        [ObservableProperty] public partial decimal Price { get; private set; }
        [ObservableProperty] public partial decimal Quantity { get; private set; }
        [ObservableProperty] public partial MITEVEX.Models.EngineModels.BuySell Side { get; private set; }

        [ObservableProperty] public partial DateTime TimeStamp { get; private set; }
        
        [ObservableProperty] public partial bool IsIncrease { get; private set; }
        [ObservableProperty] public partial bool IsDecrease { get; private set; }

        [ObservableProperty] public partial int PricePrecision { get; private set; }
        [ObservableProperty] public partial int QuantityPrecision { get; private set; }

        public RecentTradesViewModelItem(MITEVEX.Models.DTO.Public.SWTradeDTO trade, bool isIncrease, bool isDecrease, int pricePrecision, int quantityPrecision)
        {
            this.Price = trade.Price;
            this.Quantity = trade.Volume;
            this.Side = trade.BuySell;
            // ToLocalTime treats a value of Unspecified kind as UTC and leaves a Local-kind value
            // unchanged.
            this.TimeStamp = trade.DateTimeUTC.ToLocalTime();
            this.IsIncrease = isIncrease;
            this.IsDecrease = isDecrease;
            PricePrecision = pricePrecision;
            QuantityPrecision = quantityPrecision;
        }
    }
}
