/*
 * Wraps an optional ticket input as a use toggle, a value and a validity flag.
 * OptionalPriceTicketParameter adds a price picker that it disposes along with itself.
 */
#region

using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.ViewModels.ViewModels.PriceNVC;
using System.Reactive.Linq;

#endregion

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;

public partial class OptionalTicketParameter<T> : ObservableObject
{
    [ObservableProperty] public partial bool UseParameter { get; set; }
    [ObservableProperty] public partial T ParameterValue { get; set; }
    [ObservableProperty] public partial bool IsParameterValid { get; set; }

    public OptionalTicketParameter()
    {
        // Fires once on subscription, so the parameter starts valid. Every later change to the
        // value or the toggle resets IsParameterValid to true.
        this.WhenAnyValue(x => x.ParameterValue, x => x.UseParameter)
            .Do(_ => IsParameterValid = true)
            .Subscribe();
    }
}

public partial class OptionalPriceTicketParameter : OptionalTicketParameter<decimal?>, IDisposable
{
    [ObservableProperty] private PricePickerViewModel pricePickerViewModel;

    public void Dispose()
    {
        PricePickerViewModel?.Dispose();
    }
}
