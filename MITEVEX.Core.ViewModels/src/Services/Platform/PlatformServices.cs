/*
 * Static holder for the host's UI dispatcher, application lifetime service, asset service and
 * image decoder. The host fills them through three separate initializers. Until the matching one
 * has run, reading a property throws InvalidOperationException. Calling an initializer again
 * replaces the earlier instance.
 */
using System;

namespace MITEVEX.Core.ViewModels.Services.Platform;

public static class PlatformServices
{
    private static IAssetService? _assets;
    private static IImageDecoder? _imageDecoder;

    public static IUiDispatcher Dispatcher => _dispatcher
        ?? throw new InvalidOperationException("The application host must initialize platform services first.");

    public static IApplicationLifetimeService ApplicationLifetime => _applicationLifetime
        ?? throw new InvalidOperationException("The application host must initialize platform services first.");

    public static IAssetService Assets => _assets
        ?? throw new InvalidOperationException("The application host must initialize asset services first.");

    public static IImageDecoder ImageDecoder => _imageDecoder
        ?? throw new InvalidOperationException("The application host must initialize image services first.");

    /// <summary>
    /// Independent of Initialize and InitializeAssets, so the decoder can be set up in any order
    /// relative to them.
    /// </summary>
    public static void InitializeImageDecoder(IImageDecoder imageDecoder)
    {
        ArgumentNullException.ThrowIfNull(imageDecoder);
        _imageDecoder = imageDecoder;
    }

    public static void InitializeAssets(IAssetService assets)
    {
        ArgumentNullException.ThrowIfNull(assets);
        _assets = assets;
    }

    /// <summary>
    /// Both arguments are checked before either field is set, so a null argument leaves the earlier
    /// pair unchanged.
    /// </summary>
    public static void Initialize(IUiDispatcher dispatcher, IApplicationLifetimeService applicationLifetime)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(applicationLifetime);
        _dispatcher = dispatcher;
        _applicationLifetime = applicationLifetime;
    }

    private static IUiDispatcher? _dispatcher;
    private static IApplicationLifetimeService? _applicationLifetime;
}
