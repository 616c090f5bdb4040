using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels.Charts;

namespace MITEVEX.Core.Views.Services.Platform;

/// <summary>
/// Assets and resources of the running Avalonia application. Themed images are PNGs under
/// Assets/Png named "{name}_Dark" or "{name}_Light".
/// </summary>
public sealed class AvaloniaAssetService : IAssetService
{
    public string GetThemeAwareImageName(string fileName, string assembly, string? failoverImageName = null, bool tryOppositeThemeIfNotFound = false)
    {
        var dark = Application.Current?.ActualThemeVariant == ThemeVariant.Dark;
        foreach (var name in new[] { fileName, failoverImageName })
        {
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            var themed = ImageUri(assembly, name, dark);
            if (Exists(themed))
            {
                return themed.ToString();
            }

            var opposite = ImageUri(assembly, name, !dark);
            if (tryOppositeThemeIfNotFound && Exists(opposite))
            {
                return opposite.ToString();
            }
        }

        return ImageUri(assembly, fileName, dark).ToString();
    }

    public Stream Open(Uri uri) => AssetLoader.Open(uri);

    public bool Exists(Uri uri) => AssetLoader.Exists(uri);

    public IEnumerable<Uri> GetAssets(Uri uri, Uri? baseUri = null) => AssetLoader.GetAssets(uri, baseUri);

    public bool TryGetColorAssetFromResource(string resourceName, out ColorAsset color)
    {
        color = new ColorAsset();
        var application = Application.Current;
        if (application is null || !application.TryFindResource(resourceName, application.ActualThemeVariant, out var resource))
        {
            return false;
        }

        Color? found = resource switch
        {
            Color c => c,
            ISolidColorBrush brush => brush.Color,
            _ => null,
        };
        if (found is not { } value)
        {
            return false;
        }

        color = new ColorAsset { A = value.A, R = value.R, G = value.G, B = value.B };
        return true;
    }

    public bool TryGetDoubleResource(string resourceName, bool darkTheme, out double value)
    {
        value = 0;
        if (Application.Current?.TryFindResource(resourceName, darkTheme ? ThemeVariant.Dark : ThemeVariant.Light, out var resource) != true)
        {
            return false;
        }

        switch (resource)
        {
            case double d:
                value = d;
                return true;
            case IConvertible convertible:
                value = convertible.ToDouble(System.Globalization.CultureInfo.InvariantCulture);
                return true;
            default:
                return false;
        }
    }

    private static Uri ImageUri(string assembly, string name, bool dark) =>
        new($"avares://{assembly}/Assets/Png/{name}_{(dark ? "Dark" : "Light")}.png");
}
