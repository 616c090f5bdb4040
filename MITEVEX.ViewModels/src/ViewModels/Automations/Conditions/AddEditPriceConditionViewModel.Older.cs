/*
 * Keeps this price condition's Price in step with a price picker. When an instrument is selected,
 * a PricePickerViewModel is built for its symbol and initialised. When PriceViewModel changes, the
 * previous price subscription is dropped. Each new Price from the picker then goes through
 * ConvertChangeAssetToQuote, is snapped to PriceStepSize and is bound into Price.
 */
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Models.EngineModels.Automations.Conditions;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.ViewModels.Instruments;
using MITEVEX.ViewModels.ViewModels.PriceNVC;
using FetchResponse = MITEVEX.Models.EngineModels.Res_Cache.FetchResponseDTO;

namespace MITEVEX.ViewModels.ViewModels.Automations.Conditions;

public partial class AddEditPriceConditionViewModel : ViewModelBase
{
    private IDisposable? _priceSubscription;

    public AddEditPriceConditionViewModel(PriceConditionModel? model = null)
    {
        // A null model becomes a default one, so later reads of model.Direction in the
        // subscription are always defined.
        model ??= new PriceConditionModel();

        AssetSelectorVM = VmsHelper.I.CreateAssetSelector();

        this.WhenPropertyChanged(f => f.SelectedInstrument)
            .Subscribe(async f =>
            {
                if (f.Value is null)
                    return;

                PriceViewModel = new PricePickerViewModel(AssetSelectorVM, f.Value.Symbol, model.Direction == Models.DtOs.StatelessDTOs_Request.CreateAlertDTO.PriceAlertDirection.CreatingLong);
                await PriceViewModel.InitTokenAsync();

            });

        this.WhenPropertyChanged(f => f.PriceViewModel)
            .Subscribe(f =>
            {
                // Disposing first stops the previous picker from still writing into Price once a
                // new picker or null replaces it.
                _priceSubscription?.Dispose();
                _priceSubscription = null;

                if (f.Value is null)
                    return;

                _priceSubscription = f.Value.WhenPropertyChanged(f => f.Price)
                    .Select(f =>
                        {
                            var changeConverter = new ConvertChangeAssetToQuote();

                            // Any converter result that is not a decimal becomes null, and the
                            // next step then binds null into Price.
                            return changeConverter.Convert(f.Value!, null!, null!, null!) as decimal?;

                        })
                    .Select(f => f.HasValue ? f.Value.GetClosestMultiple(PriceStepSize) : null)
                    .BindTo(this, x => x.Price);
            });
    }
}
