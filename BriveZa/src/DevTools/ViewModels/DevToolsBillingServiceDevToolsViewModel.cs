/*
 * Developer panel for testing the billing banner. Three bindable fields copy their values into a
 * DebugBillingService through the generated change hooks. Two commands ask that service to raise
 * its change notifications, so listeners react to the current values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DevTools;

namespace BriveZa.DevTools.ViewModels;

[DevToolName("Billing banner test")]
public partial class DevToolsBillingServiceDevToolsViewModel : DevToolViewModelBase
{
   public override bool ShowAsDialog => false;

   public DebugBillingService DebugBillingService { get; }

   [ObservableProperty]
   public partial decimal AmountDue { get; set; }

   [ObservableProperty]
   public partial bool AccountInGoodStanding { get; set; }

   [ObservableProperty]
   public partial bool AccountIsBlocked { get; set; }

   
   public DevToolsBillingServiceDevToolsViewModel(DebugBillingService debugBillingService)
   {
      DebugBillingService = debugBillingService;

      // The flags' starting values are pushed into the service here, because the change hooks run
      // only when a value later changes.
      DebugBillingService.AccountInGoodStanding = AccountInGoodStanding;
      DebugBillingService.IsBillingAccountBlocked = AccountIsBlocked;
   }


   #region cmds
   
   [RelayCommand]
   private async void TriggerMinAmountDueChanged()
   {
      try
      {
         await DebugBillingService.TriggerMinAmountDueChanged();
      }
      catch (Exception ex)
      {
         await GlobalServices.Logger.Error(ex, nameof(TriggerMinAmountDueChanged));
      }
   }


   [RelayCommand]
   private async void TriggerBillingAccountBlockedChanged()
   {
      try
      {
         await DebugBillingService.TriggerBillingAccountBlockedChanged();
      }
      catch (Exception ex)
      {
         await GlobalServices.Logger.Error(ex, nameof(TriggerBillingAccountBlockedChanged));
      }
   }

   #endregion


   /// <summary>
   /// CommunityToolkit generates the call to this hook for AmountDue, and it runs after each new
   /// value is set. It keeps the service's minimum amount due in step with the field.
   /// </summary>
   partial void OnAmountDueChanged(decimal value)
   {
      DebugBillingService.MinimumAmountDueUSD = value;
   }

   partial void OnAccountInGoodStandingChanged(bool value)
   {
      DebugBillingService.AccountInGoodStanding = value;
   }

   partial void OnAccountIsBlockedChanged(bool value)
   {
      DebugBillingService.IsBillingAccountBlocked = value;
   }
}
