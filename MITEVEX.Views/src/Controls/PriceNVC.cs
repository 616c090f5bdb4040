/*
 * Extends NVC with a PricePickerViewModel property. Whenever a non-null view model is assigned,
 * its SetPriceCommand is replaced by a command that passes the picked price to the inherited
 * SetValueCommand.
 */
using System;
using System.Reactive.Linq;

using Avalonia;
using CommunityToolkit.Mvvm.Input;

using MITEVEX.ViewModels.ViewModels.PriceNVC;

namespace MITEVEX.Views.Controls;
using MITEVEX.Core.Views.Controls;

public class PriceNVC: NVC
{
    public static readonly DirectProperty<PriceNVC, PricePickerViewModel?> PricePickerViewModelProperty =
        AvaloniaProperty.RegisterDirect<PriceNVC, PricePickerViewModel?>(
            nameof(PricePickerViewModel),
            o => o.PricePickerViewModel,
            (o, v) => o.PricePickerViewModel = v,
            enableDataValidation: false);
    private PricePickerViewModel? _pricePickerViewModel;
    public PricePickerViewModel? PricePickerViewModel
    {
        get => _pricePickerViewModel;
        set => SetAndRaise(PricePickerViewModelProperty, ref _pricePickerViewModel, value);
    }

    public PriceNVC()
    {
        // GetObservable emits the current value on subscription and then each later change, so
        // every assignment is handled. The initial null is skipped by the check below.
        this.GetObservable(PricePickerViewModelProperty).Do(x =>
        {
            // Assigning null leaves the command that was wired into the previous view model in
            // place.
            if (x != null)
                x.SetPriceCommand = new RelayCommand<decimal>(price => SetValueCommand.Execute(price));
        }).Subscribe();
    }
}
