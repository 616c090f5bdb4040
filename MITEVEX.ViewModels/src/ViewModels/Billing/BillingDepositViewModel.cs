/*
 * Exposes one billing deposit as a grid row view model. Whenever the row receives a presentation,
 * the projected values of nine columns are copied into read-only properties, and each property can
 * also be watched as an observable stream. The static column descriptors from
 * BillingDepositGridMetadata are shared by every row and act as the keys into the projection. The
 * properties are set only in ApplyPresentationCore, so they hold their type defaults until it has
 * run once.
 */
using System;
using ReactiveUI.Binding.Observables;
using VirtualGrid.Common;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.ViewModels.Billing;

public sealed class BillingDepositViewModel : VirtualizedRowViewModel<BillingDeposit, Guid>
{
    /// <summary>
    /// Each descriptor's value type must match the type argument passed to GetProjectedValue for
    /// the same column below. Adding a column means adding a descriptor, a property, an Observe
    /// method and an assignment in ApplyPresentationCore.
    /// </summary>
    private static readonly DisplayColumn<BillingDeposit, Guid, Guid> __GuidColumn = BillingDepositGridMetadata.Columns.Guid;
    private static readonly DisplayColumn<BillingDeposit, Guid, string> __TransactionIdColumn = BillingDepositGridMetadata.Columns.TransactionId;
    private static readonly DisplayColumn<BillingDeposit, Guid, DateTime> __DepositTimeColumn = BillingDepositGridMetadata.Columns.DepositTime;
    private static readonly DisplayColumn<BillingDeposit, Guid, int> __BillingAccountIdColumn = BillingDepositGridMetadata.Columns.BillingAccountId;
    private static readonly DisplayColumn<BillingDeposit, Guid, CurrencyValue> __CreditsAddedColumn = BillingDepositGridMetadata.Columns.CreditsAdded;
    private static readonly DisplayColumn<BillingDeposit, Guid, string> __PaymentCurrencyColumn = BillingDepositGridMetadata.Columns.PaymentCurrency;
    private static readonly DisplayColumn<BillingDeposit, Guid, CurrencyValue> __PaymentAmountColumn = BillingDepositGridMetadata.Columns.PaymentAmount;
    private static readonly DisplayColumn<BillingDeposit, Guid, string> __DescriptionColumn = BillingDepositGridMetadata.Columns.Description;
    private static readonly DisplayColumn<BillingDeposit, Guid, string> __LoadedByColumn = BillingDepositGridMetadata.Columns.LoadedBy;
    /// <summary>
    /// The setters are private, so these values change only through ApplyPresentationCore, and the
    /// metadata columns decide which deposit field feeds each one.
    /// </summary>
    public Guid Guid { get; private set; }
    public string TransactionId { get; private set; }
    public DateTime DepositTime { get; private set; }
    public int BillingAccountId { get; private set; }
    public CurrencyValue CreditsAdded { get; private set; }
    public string PaymentCurrency { get; private set; }
    public CurrencyValue PaymentAmount { get; private set; }
    public string Description { get; private set; }
    public string LoadedBy { get; private set; }

    /// <summary>
    /// Each Observe method builds a PropertyObservable from this instance, the property name and a
    /// getter that casts the source back to this type. The name is a string literal rather than
    /// nameof, so renaming a property does not update it.
    /// </summary>
    public IObservable<Guid> ObserveGuid()
    {
        return new PropertyObservable<Guid>( this, "Guid", source => ((BillingDepositViewModel)source).Guid, true );
    }

    public IObservable<string> ObserveTransactionId()
    {
        return new PropertyObservable<string>( this, "TransactionId", source => ((BillingDepositViewModel)source).TransactionId, true );
    }

    public IObservable<DateTime> ObserveDepositTime()
    {
        return new PropertyObservable<DateTime>( this, "DepositTime", source => ((BillingDepositViewModel)source).DepositTime, true );
    }

    public IObservable<int> ObserveBillingAccountId()
    {
        return new PropertyObservable<int>( this, "BillingAccountId", source => ((BillingDepositViewModel)source).BillingAccountId, true );
    }

    public IObservable<CurrencyValue> ObserveCreditsAdded()
    {
        return new PropertyObservable<CurrencyValue>( this, "CreditsAdded", source => ((BillingDepositViewModel)source).CreditsAdded, true );
    }

    public IObservable<string> ObservePaymentCurrency()
    {
        return new PropertyObservable<string>( this, "PaymentCurrency", source => ((BillingDepositViewModel)source).PaymentCurrency, true );
    }

    public IObservable<CurrencyValue> ObservePaymentAmount()
    {
        return new PropertyObservable<CurrencyValue>( this, "PaymentAmount", source => ((BillingDepositViewModel)source).PaymentAmount, true );
    }

    public IObservable<string> ObserveDescription()
    {
        return new PropertyObservable<string>( this, "Description", source => ((BillingDepositViewModel)source).Description, true );
    }

    public IObservable<string> ObserveLoadedBy()
    {
        return new PropertyObservable<string>( this, "LoadedBy", source => ((BillingDepositViewModel)source).LoadedBy, true );
    }

    /// <summary>
    /// Receives the row's current projection and passes replacedInstance through to the base class
    /// without using it here. All nine properties are overwritten on every call, so no value
    /// survives from an earlier projection.
    /// </summary>
    protected override void ApplyPresentationCore(RowPresentation<BillingDeposit, Guid> projection, bool replacedInstance)
    {
        // The base implementation runs first, before any of this row's properties change.
        base.ApplyPresentationCore( projection, replacedInstance );
        Guid = projection.GetProjectedValue<Guid>( __GuidColumn );
        TransactionId = projection.GetProjectedValue<string>( __TransactionIdColumn );
        DepositTime = projection.GetProjectedValue<DateTime>( __DepositTimeColumn );
        BillingAccountId = projection.GetProjectedValue<int>( __BillingAccountIdColumn );
        CreditsAdded = projection.GetProjectedValue<CurrencyValue>( __CreditsAddedColumn );
        PaymentCurrency = projection.GetProjectedValue<string>( __PaymentCurrencyColumn );
        PaymentAmount = projection.GetProjectedValue<CurrencyValue>( __PaymentAmountColumn );
        Description = projection.GetProjectedValue<string>( __DescriptionColumn );
        LoadedBy = projection.GetProjectedValue<string>( __LoadedByColumn );
    }
}
