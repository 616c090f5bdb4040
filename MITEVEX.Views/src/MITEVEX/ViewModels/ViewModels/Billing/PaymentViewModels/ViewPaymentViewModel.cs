/*
 * Holds the figures and shopping cart for one payment so they can be shown, and copies the payment
 * amount through the clipboard helper of the view model stored in Source.
 */
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.ViewModels.Trading;
using MITEVEX.Core.ViewModels.ViewModels.Users;
using MITEVEX.Models.StripeDTOs;

namespace MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels
{
    public partial class ViewPaymentViewModel : DataViewModel
    {
        public decimal? PaymentAmount { get; init; }
        public decimal? Coupons { get; private set; }
        /// <summary>
        /// Lifted decimal addition gives null if either operand is null, so 10 + 2 gives 12, but a
        /// null Coupons gives null.
        /// </summary>
        public decimal? FiatNeeded => PaymentAmount + Coupons;
        public decimal? CryptoNeeded { get; init; }

        public ShoppingCartResult? ShoppingCart { get; init; }

        public ViewModel? Source { get; init; }

        [RelayCommand]
        public async Task CopyAmount()
        {
            // With no Source nothing is copied.
            if (Source != null)
                await Source.CopyTextToClipboardAsync(PaymentAmount.ToString());
        }
    }
}
