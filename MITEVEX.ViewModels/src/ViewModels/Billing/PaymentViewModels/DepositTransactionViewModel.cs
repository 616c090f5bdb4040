/*
 * Holds one deposit transaction's ID and its current and required confirmation counts for binding.
 * It also offers a command that copies a given transaction ID to the clipboard. NumConfirmations
 * is the only property settable from outside.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.Billing.PaymentViewModels;

public partial class DepositTransactionViewModel(string? transactionID, int? numConfirmations, int requiredConfirmations) : ViewModelBase
{
    [ObservableProperty] public partial string? TransactionID { get; private set; } = transactionID;
    [ObservableProperty] public partial int? NumConfirmations { get; set; } = numConfirmations;
    [ObservableProperty] public partial int RequiredConfirmations { get; private set; } = requiredConfirmations;

    [RelayCommand]
    private async Task CopyTransactionId(string transactionId)
    {
        try
        {
            // The copy is skipped when no clipboard service is available, and any failure is
            // logged rather than rethrown.
            IClipboardService? clipboardService = GetService<IClipboardService>();
            if (clipboardService is not null)
                await clipboardService.SetTextAsync(transactionId);
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e);
        }
    }
}
