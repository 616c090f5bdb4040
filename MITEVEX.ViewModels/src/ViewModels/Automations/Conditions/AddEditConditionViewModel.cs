/*
 * Drives a dialog for adding or editing a condition through two tabs, price and time. Each tab is
 * backed by a child view model created once in the constructor. SelectedTabIndex decides which
 * child does the work: CreateConditionParameters delegates to it, and DoYesWork checks only the
 * time tab before confirming.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.ViewModels.Services;
using MITEVEX.WebService.Models;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.ViewModels.Automations.Conditions;

public partial class AddEditConditionViewModel : ViewModelBase, IDoWorkDialogContent
{
        public AddEditTimeConditionViewModel AddEditTimeCondition { get; }
        public AddEditPriceConditionViewModel AddEditPriceCondition { get; }        

    public AddEditConditionViewModel(ExchangeName defaultExchange, string? defaultSymbolSW = null)
    {
              
        AddEditTimeCondition = new AddEditTimeConditionViewModel();
        AddEditPriceCondition = new AddEditPriceConditionViewModel(defaultExchange,defaultSymbolSW);
      
    }
    /// <summary>
    /// The toolkit generates SelectedTabIndex from this field. Index 0 is the price tab and 1 is
    /// the time tab, and both Is...Selected properties read it afresh on each access.
    /// </summary>
    [ObservableProperty]
    private int _selectedTabIndex;

    public bool IsPriceConditionSelected => this.SelectedTabIndex == 0;
    public bool IsTimeConditionSelected => this.SelectedTabIndex == 1;

    public ConditionParametersViewModelBase CreateConditionParameters()
    {
        if(this.IsPriceConditionSelected)
        {
            return AddEditPriceCondition.CreateConditionParameters();
        }
        if(this.IsTimeConditionSelected)
        {
           return AddEditTimeCondition.CreateConditionParameters();
        }
        // Reached for any index other than 0 or 1, for example -1.
        throw new global::System.NotSupportedException();
    }

    /// <summary>
    /// Returns DialogResult.None after showing an error when the time tab has TimeStartIn false and
    /// either no ExpiryTime or a DateTimeValidationError. The missing-time check runs first, so
    /// only one error appears. Every other case, including the price tab, yields Yes.
    /// </summary>
    public async Task<DialogResult> DoYesWork()
    {            
        if(this.IsTimeConditionSelected)
        {
            var   model = this.AddEditTimeCondition;
            if (model != null)
            {
                if (model.TimeStartIn == false && model.ExpiryTime == null)
                {
                   await DesktopServices.WindowDialogService.ShowDialog("Error", "The 'Start at' time is in the incorrect time format.", "OK");

                    return DialogResult.None;
                }
            }
        }
        if (this.IsTimeConditionSelected)
        {
            var model = this.AddEditTimeCondition;
            if (model != null && model.TimeStartIn == false && model.DateTimeValidationError!= null)
            {
                var validationText = AddEditTimeCondition.DateTimeValidationError;

                await DesktopServices.WindowDialogService.ShowDialog("Error", validationText, "OK");
                return DialogResult.None;
            }
        }
        return DialogResult.Yes;
    }

    public void Dispose()
    {
        // Only the price child is disposed here.
        this.AddEditPriceCondition?.Dispose();
    }
}
