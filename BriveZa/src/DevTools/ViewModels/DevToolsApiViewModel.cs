/*
 * Exposes developer commands for the local API host and for server signing keys. Starting,
 * stopping and opening the Swagger page are passed to the injected host object. Key generation
 * fills the bindable PublicKey and PrivateKey pair, which a later command writes into the engine
 * settings. Every command logs its exception and also swallows any failure of the logger itself,
 * so no exception reaches the UI.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.NewDelhi;
using MITEVEX.Engine.Services;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DevTools;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;

namespace BriveZa.DevTools.ViewModels;

[DevToolName("API")]
public partial class DevToolsApiViewModel : DevToolViewModelBase
{
   private readonly IAPISpietkop _APISpietkop;
   private readonly SW_WebService _SW_WebService;

   public DevToolsApiViewModel(IAPISpietkop aPISpietkop, SW_WebService sW_WebService)
   {
      _APISpietkop = aPISpietkop;
      _SW_WebService = sW_WebService;
   }


   /// <summary>
   /// The setter is private, and only the two generate commands assign this pair, so both stay null
   /// until one of those commands succeeds.
   /// </summary>
   [ObservableProperty]
   public partial string? PublicKey { get; private set; }

   [ObservableProperty]
   public partial string? PrivateKey { get; private set; }


   #region commands

   [RelayCommand]
   private async Task ViewSwagger()
   {
      try
      {
         _APISpietkop.ViewSwagger();
      }
      catch (Exception e)
      {
         // The nested try stops a failing logger from turning the command's task into a faulted
         // one.
         try
         {
            await GlobalServices.Logger.Error(e, nameof(ViewSwagger));
         }
         catch (Exception)
         {
         }
      }
   }


   [RelayCommand]
   private async Task StartAPI()
   {
      try
      {
         await _APISpietkop.StartAPI();
      }
      catch (Exception e)
      {
         try
         {
            await GlobalServices.Logger.Error(e, nameof(StartAPI));
         }
         catch (Exception)
         {
         }
      }
   }



   [RelayCommand]
   private async Task StopAPI()
   {
      try
      {
         _APISpietkop.StopAPIIfItIsSet();
      }
      catch (Exception e)
      {
         try
         {
            await GlobalServices.Logger.Error(e, nameof(StopAPI));
         }
         catch (Exception)
         {
         }
      }
   }


   [RelayCommand]
   private async Task GenerateECDSAKeys()
   {
      try
      {
         // Item1 becomes the public key and Item2 the private key. If generation throws, both
         // assignments are skipped and the previous pair stays shown.
         var keyTuple = await SWCryptographyService.GenerateECDSAKeyPair(_SW_WebService, DesktopServices.EngineSettingsService);
         PublicKey = keyTuple.Item1;
         PrivateKey = keyTuple.Item2;
      }
      catch (Exception e)
      {
         try
         {
            await GlobalServices.Logger.Error(e, nameof(GenerateECDSAKeys));
         }
         catch (Exception)
         {
         }
      }
   }


   [RelayCommand]
   private async Task GenerateMLDSAKeys()
   {
      try
      {
         // This works the same way as the ECDSA command, but asks for an ML-DSA pair at the
         // MLDsa65 level.
         var keyTuple = await SWCryptographyService.GenerateMLDSAKeyPair(_SW_WebService, DesktopServices.EngineSettingsService, MLDsaSecurityLevel.MLDsa65);
         PublicKey = keyTuple.Item1;
         PrivateKey = keyTuple.Item2;
      }
      catch (Exception e)
      {
         try
         {
            await GlobalServices.Logger.Error(e, nameof(GenerateMLDSAKeys));
         }
         catch (Exception)
         {
         }
      }
   }


   [RelayCommand]
   private async Task SetKeysInCurrentSettingsFile()
   {
      try
      {
         // A clone of the settings is edited and then applied with UpdateTo. If no keys were
         // generated, the null values are written to the settings as they are.
         var settings = DesktopServices.EngineSettingsService.GetEngineSettingsClone();
         settings.IxnorenServerPublicKeyBase64 = PublicKey;
         settings.IxnorenServerPrivateKeyBase64 = PrivateKey;

         DesktopServices.EngineSettingsService.UpdateTo(settings);
      }
      catch (Exception e)
      {
         try
         {
            await GlobalServices.Logger.Error(e, nameof(SetKeysInCurrentSettingsFile));
         }
         catch (Exception)
         {
         }
      }
   }

   #endregion

}
