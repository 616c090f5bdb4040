/*
 * Loads payment history from the billing web service into a data grid that can be sorted, exported
 * and have its columns chosen, and can also add incomplete or expired payments as pending rows.
 * The constructor connects the grid to a SourceCache keyed by deposit Guid, then schedules Init on
 * the main-thread scheduler. Init waits for an overlay dialog service, shows a loading indicator,
 * fills the cache and hides the indicator. On any exception it logs, shows an error, and cancels
 * the public CancellationToken.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using System.Threading.Tasks;
using DynamicData;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.Billing;

public class BillingDepositsGridViewModel : GridViewModelBase, IDisposable
{
    private readonly IBillingWebservice _billingWebService;
    /// <summary>
    /// Called with each fetched deposit's Description; only deposits it returns true for enter the
    /// cache. Pending deposits added later skip this check.
    /// </summary>
    private readonly Func<string, bool> _filterFunction;
    private readonly bool _includePendingPayments;
    /// <summary>
    /// Cancelled only from Init's failure path, so holders of this token learn that loading failed.
    /// </summary>
    public readonly CancellationToken CancellationToken;

    public DataGridViewModel<BillingDeposit, Guid, BillingDepositViewModel> Deposits { get; }

    protected override DataGridViewModel DataGridBase => Deposits;

    /// <summary>
    /// Keyed by Guid, so AddOrUpdate with an existing Guid replaces that row rather than adding a
    /// second one.
    /// </summary>
    private readonly SourceCache<BillingDeposit, Guid> _sourceCache =
        new(dto => dto.Guid);

    private readonly CancellationTokenSource _cancellationTokenSource = new();

    /// <param name="filterFunction">Filters by the deposit's description column</param>
    public BillingDepositsGridViewModel(IBillingWebservice billingWebservice, Func<string, bool> filterFunction, bool includePendingPayments)
    {
        _billingWebService = billingWebservice;
        _filterFunction = filterFunction;
        _includePendingPayments = includePendingPayments;
        CancellationToken = _cancellationTokenSource.Token;

        // Rows start sorted newest deposit first, CSV export covers eight columns, and Connect
        // binds the grid to _sourceCache so cache changes reach it.
        Deposits = BillingDepositGridMetadata.CreateDataGrid()
            .WithSort([(BillingDepositGridMetadata.Columns.DepositTime, ListSortDirection.Descending)])
            .WithColumnChooser()
            .WithExportableColumns([
                BillingDepositGridMetadata.Columns.TransactionId,
                BillingDepositGridMetadata.Columns.DepositTime,
                BillingDepositGridMetadata.Columns.BillingAccountId,
                BillingDepositGridMetadata.Columns.CreditsAdded,
                BillingDepositGridMetadata.Columns.PaymentCurrency,
                BillingDepositGridMetadata.Columns.PaymentAmount,
                BillingDepositGridMetadata.Columns.Description,
                BillingDepositGridMetadata.Columns.LoadedBy,
            ])
            .WithCsvExportDialog(GetExportPathAsync)
            .Connect(_sourceCache);
        Deposits.ResumeUpdates();

        // Scheduled rather than awaited because a constructor cannot await, so construction
        // returns before any web call is made.
        RxApp.MainThreadScheduler.Schedule(async () => { await Init(); });
    }

    private async Task Init()
    {
        try
        {
            // This view is not an overlay so we use a loading overlay component
            var loadingDialogViewModel = LoadingDialogViewModel.ShowLoading(await WaitForOverlayDialog());

            await LoadDeposits();

            await loadingDialogViewModel.Hide();
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, "Init");
            try
            {
                // The inner try falls back to a window dialog if the overlay service still cannot
                // be found or showing the message throws.
                await (await WaitForOverlayDialog()).ShowMessage("Error occurred", "Could not display payment history",
                    "OK");
            }
            catch
            {
                await DesktopServices.WindowDialogService.ShowDialog("Error occurred", "Could not display payment history", "OK");
            }
            finally
            {
                // In finally so the token is cancelled even if the fallback window dialog also
                // throws.
                await _cancellationTokenSource.CancelAsync();
            }
        }
    }

    /// <summary>
    /// Polls GetService every 100 ms until about 2 seconds have passed, roughly 20 attempts, then
    /// throws; Init's catch handles that exception.
    /// </summary>
    private async Task<IOverlayDialogService> WaitForOverlayDialog()
    {
        var expiry = DateTime.UtcNow.AddSeconds(2);
        IOverlayDialogService overlayDialogService;
        do
        {
            overlayDialogService = GetService<IOverlayDialogService>();
            if (overlayDialogService == null)
                await Task.Delay(100);
        } while (overlayDialogService == null && DateTime.UtcNow <= expiry);

        if (overlayDialogService == null)
            throw new Exception("Could not get IOverlayDialogService in BillingDepositsViewModel");
        return overlayDialogService;
    }

    private async Task LoadDeposits()
    {
        var billingDeposits = await _billingWebService.GetPaymentHistory();

        // A null history shows a window error and returns before pending payments are fetched, and
        // the token is not cancelled on this path.
        if (billingDeposits == null)
        {
            await ShowError("Failed to retrieve data");
            return;
        }

        foreach (var billingDeposit in billingDeposits)
            if (_filterFunction(billingDeposit.Description))
                _sourceCache.AddOrUpdate(billingDeposit);

        // Only payments with status PaymentIncomplete or PaymentExpired are kept, and each one
        // costs a separate awaited GetPaymentStatus call, made one after another.
        if (_includePendingPayments)
        {
            // Add pending deposits
            var pendingDeposits = (await _billingWebService.GetAllIncompletePayments()).Where(x =>
                x.PaymentStatus == PaymentStatus.PaymentIncomplete ||
                x.PaymentStatus == PaymentStatus.PaymentExpired).ToList();
            foreach (var pendingDeposit in pendingDeposits)
            {
                var result = await _billingWebService.GetPaymentStatus(pendingDeposit.AlfaCoinsTransactionId);
                // Pending rows never pass through _filterFunction and always carry the description
                // "Pending Deposit".
                var formattedTransaction = new BillingDeposit
                {
                    BillingAccountId = pendingDeposit.BillingAccountId,
                    DepositsTime = result.DateTime_UTC?.ToLocalTime() ?? DateTime.MinValue,

                    PaymentCurrency = result.Currency switch
                    {
                        "litecointestnet" => "LTC",
                        "tethererc20" => "USDT",
                        "usdcoin" => "USDC",
                        _ => result.Currency
                    },
                    PaymentAmount = result.CoinReceivedAmount,
                    Description = "Pending Deposit",
                    TransactionIdOrBankAccountNum = pendingDeposit.AlfaCoinsTransactionId
                };
                _sourceCache.AddOrUpdate(formattedTransaction);
            }
        }
    }

    private async Task ShowError(string errorMessage)
    {
        await DesktopServices.WindowDialogService.ShowDialog("Error occurred", errorMessage, "OK");
    }

    /// <summary>
    /// Disposes the grid and then the token source; the token is not cancelled here.
    /// </summary>
    public void Dispose()
    {
        Deposits.Dispose();
        _cancellationTokenSource.Dispose();
    }
}
