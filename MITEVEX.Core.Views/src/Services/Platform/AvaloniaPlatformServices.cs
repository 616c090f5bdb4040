using MITEVEX.Core.ViewModels.Services.Platform;

namespace MITEVEX.Core.Views.Services.Platform;

/// <summary>
/// Fills the view models' <see cref="PlatformServices"/> with the Avalonia implementations; the
/// program calls this first of all.
/// </summary>
public static class AvaloniaPlatformServices
{
    public static void Initialize()
    {
        PlatformServices.Initialize(new AvaloniaUiDispatcher(), new AvaloniaApplicationLifetimeService());
        PlatformServices.InitializeAssets(new AvaloniaAssetService());
        PlatformServices.InitializeImageDecoder(new AvaloniaImageDecoder());
    }
}
