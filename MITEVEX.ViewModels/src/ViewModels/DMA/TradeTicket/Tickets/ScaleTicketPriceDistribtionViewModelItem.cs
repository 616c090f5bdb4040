/*
 * Holds bindable state for one entry of a scaled price/quantity distribution and for a scaled
 * average price. The toolkit's source generator implements each [ObservableProperty] partial
 * property so that assigning a different value raises PropertyChanged for the bound view.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Reactive.Linq;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets
{
    public partial class ScaleTicketPriceDistribtionViewModelItem : ObservableObject
    {
        [ObservableProperty]
        public partial decimal? Price { get; set; }
        [ObservableProperty]

        public partial decimal? Quantity { get; set; }
        [ObservableProperty]

        public partial decimal? PriceIncrement { get; set; }
        [ObservableProperty]

        public partial decimal? QuantityIncrement { get; set; }
        [ObservableProperty]

        public partial decimal? QuantityRatio { get; set; }
        [ObservableProperty]

        public partial bool IsLessThanBestBid { get; set; }       

        [ObservableProperty]
        public partial bool IsGreaterThanBestOffer { get; set; }

        /// <summary>
        /// Returns the entry to its unset state: the nullable numbers become null and both flags
        /// false. Each property that actually changes raises its own change notification.
        /// </summary>
        public void Reset()
        {
            Price = null;
            Quantity = null;
            PriceIncrement = null;

            QuantityIncrement = null;
            QuantityRatio = null;
            IsLessThanBestBid = false;
            IsGreaterThanBestOffer = false;
        }
    }

    public partial class ScaleAveragePrice : ObservableObject
    {
        /// <summary>
        /// The three nullable values start as null, and this class has no method that clears them.
        /// </summary>
        [ObservableProperty]
        public partial decimal? Price { get; set; }
        [ObservableProperty]

        public partial decimal? PriceRatio { get; set; }
        [ObservableProperty]

        public partial decimal? PriceIncrement { get; set; }
    }
}
