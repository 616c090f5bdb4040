/*
 * Represents one entry in the 1D model window. It holds the model's layer data, plot color, label
 * and optional coordinates, none of which change after construction. It also exposes a cached
 * swatch brush and a Remove command that hands the item back to the owner's callback.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using TEMImage.Lang;
using System.Collections.Generic;
using System.Globalization;

namespace TEMImage.Features.Model1dWindow.Presentation.ViewModels;

public sealed partial class Model1dItemViewModel : ObservableObject
{
    /// <summary>
    /// This is supplied by the owning window view model, which passes its RemoveModel method.
    /// Invoking it removes this item and redraws the plot.
    /// </summary>
    private readonly Action<Model1dItemViewModel> _remove;
    private IBrush? _swatch;

    public Model1dItemViewModel(
        string label,
        OxyColor color,
        IReadOnlyList<double> resistivities,
        IReadOnlyList<double> thicknesses,
        double depthOfInvestigation,
        Action<Model1dItemViewModel> remove,
        double? latitude = null,
        double? longitude = null)
    {
        Label = label;
        Color = color;
        Resistivities = resistivities;
        Thicknesses = thicknesses;
        DepthOfInvestigation = depthOfInvestigation;
        _remove = remove;
        Latitude = latitude;
        Longitude = longitude;
    }

    public string Label { get; }
    public OxyColor Color { get; }
    public IReadOnlyList<double> Resistivities { get; }
    public IReadOnlyList<double> Thicknesses { get; }
    public double DepthOfInvestigation { get; }

    public double? Latitude { get; }
    public double? Longitude { get; }

    public bool HasCoordinates => Latitude.HasValue && Longitude.HasValue;

    /// <summary>
    /// The text is built only when both coordinates are present; if either one is missing, it is an
    /// empty string. Each value is formatted with six decimals using the invariant culture, so the
    /// decimal separator is always '.', for example 55.1234567 becomes "55.123457".
    /// </summary>
    public string CoordinatesText => HasCoordinates
        ? string.Format(
            Resources.Model1dWindow_CoordinatesFormat,
            Latitude!.Value.ToString("0.000000", CultureInfo.InvariantCulture),
            Longitude!.Value.ToString("0.000000", CultureInfo.InvariantCulture))
        : string.Empty;

    /// <summary>
    /// The brush is created on first access from the OxyColor channels and then reused. Color never
    /// changes, so the cached brush cannot go stale.
    /// </summary>
    public IBrush Swatch => _swatch ??= new SolidColorBrush(Avalonia.Media.Color.FromArgb(Color.A, Color.R, Color.G, Color.B));

    [RelayCommand]
    private void Remove() => _remove(this);
}
