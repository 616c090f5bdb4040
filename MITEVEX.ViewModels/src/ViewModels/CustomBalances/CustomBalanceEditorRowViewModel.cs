/*
 * Row view model for a virtualized grid of custom balance editor rows keyed by Guid.
 * ApplyPresentationCore fills the id, coin, editable balance, editable description and delete
 * action from a row presentation. It uses column descriptors cached once from the editor grid
 * metadata. Each Observe method wraps one of those properties in an observable that reads its
 * current value.
 */
using System;
using ReactiveUI.Binding.Observables;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.CustomBalances;

public sealed class CustomBalanceEditorRowViewModel : VirtualizedRowViewModel<CustomBalanceEditorRow, Guid>
{
    public IObservable<Guid> ObserveId()
    {
        return new PropertyObservable<Guid>(this, nameof(Id), source => ((CustomBalanceEditorRowViewModel)source).Id, true);
    }

    public IObservable<CoinGeckoCoinIdentityValue> ObserveCoin()
    {
        return new PropertyObservable<CoinGeckoCoinIdentityValue>(this, nameof(Coin), source => ((CustomBalanceEditorRowViewModel)source).Coin, true);
    }

    public IObservable<EditableCurrencyValue?> ObserveBalance()
    {
        // Balance is nullable, so this observable can emit null.
        return new PropertyObservable<EditableCurrencyValue?>(this, nameof(Balance), source => ((CustomBalanceEditorRowViewModel)source).Balance, true);
    }

    public IObservable<EditableTextValue> ObserveDescription()
    {
        return new PropertyObservable<EditableTextValue>(this, nameof(Description), source => ((CustomBalanceEditorRowViewModel)source).Description, true);
    }

    public IObservable<DeleteActionValue> ObserveDelete()
    {
        return new PropertyObservable<DeleteActionValue>(this, nameof(Delete), source => ((CustomBalanceEditorRowViewModel)source).Delete, true);
    }

    /// <summary>
    /// Calls the base first, then overwrites all five properties from the projection;
    /// replacedInstance is passed only to the base.
    /// </summary>
    protected override void ApplyPresentationCore(RowPresentation<CustomBalanceEditorRow, Guid> projection, bool replacedInstance)
    {
        base.ApplyPresentationCore(projection, replacedInstance);
        Id = projection.GetProjectedValue<Guid>(__IdColumn);
        Coin = projection.GetProjectedValue<CoinGeckoCoinIdentityValue>(__CoinColumn);
        Balance = projection.GetProjectedValue<EditableCurrencyValue?>(__BalanceColumn);
        Description = projection.GetProjectedValue<EditableTextValue>(__DescriptionColumn);
        Delete = projection.GetProjectedValue<DeleteActionValue>(__DeleteColumn);
    }

    /// <summary>
    /// These descriptors are static, so every row shares the same ones from the editor grid
    /// metadata.
    /// </summary>
    static readonly DisplayColumn<CustomBalanceEditorRow, Guid, Guid> __IdColumn = CustomBalanceEditorGridMetadata.Columns.Id;
    static readonly DisplayColumn<CustomBalanceEditorRow, Guid, CoinGeckoCoinIdentityValue> __CoinColumn = CustomBalanceEditorGridMetadata.Columns.Coin;
    static readonly DisplayColumn<CustomBalanceEditorRow, Guid, EditableCurrencyValue?> __BalanceColumn = CustomBalanceEditorGridMetadata.Columns.Balance;
    static readonly DisplayColumn<CustomBalanceEditorRow, Guid, EditableTextValue> __DescriptionColumn = CustomBalanceEditorGridMetadata.Columns.Description;
    static readonly DisplayColumn<CustomBalanceEditorRow, Guid, DeleteActionValue> __DeleteColumn = CustomBalanceEditorGridMetadata.Columns.Delete;

    /// <summary>
    /// Set only by ApplyPresentationCore, so until the first projection Id is Guid.Empty and the
    /// other values are their defaults.
    /// </summary>
    public Guid Id { get; private set; }

    public CoinGeckoCoinIdentityValue Coin { get; private set; }

    public EditableCurrencyValue? Balance { get; private set; }

    public EditableTextValue Description { get; private set; }

    public DeleteActionValue Delete { get; private set; }
}
