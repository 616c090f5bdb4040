/*
 * Developer panel, shown inline rather than as a dialog, that resets the app updater with two
 * user-chosen flags: whether the next update is compulsory and whether its version is raised.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DevTools;

namespace BriveZa.DevTools.ViewModels;

[DevToolName("App Updater")]
public partial class DevToolsAppUpdateViewModel : DevToolViewModelBase
{
   public override bool ShowAsDialog => false;

   private readonly IAppUpdater _Updater;

   [ObservableProperty]
   public partial bool IsNextUpdateCompulsory { get; set; }

   [ObservableProperty]
   public partial bool IncreaseUpdateVersion { get; set; }

   [RelayCommand]
   private async Task Reset()
   {
      // The reset runs only when the updater is a DebugAppUpdater; otherwise the cast gives null
      // and nothing happens.
      try
      {
         (_Updater as DebugAppUpdater)?.Reset(IsNextUpdateCompulsory, IncreaseUpdateVersion);
      }
      catch (Exception e)
      {
         try
         {
            await GlobalServices.Logger.Error(e, nameof(Reset));
         }
         catch (Exception)
         {
         }
      }
   }
}
