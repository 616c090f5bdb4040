/*
 * Holds the radius a user types into a line-search dialog and converts it back to a positive,
 * finite number of meters, falling back to a default.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Globalization;

namespace TEMImage.Features.Projects.Presentation.ViewModels;

public partial class LineSearchRadiusDialogViewModel : ObservableObject
{
    private readonly double _defaultRadiusMeters;

    [ObservableProperty]

    public partial string RadiusText { get; set; } = string.Empty;

    public LineSearchRadiusDialogViewModel(double defaultRadiusMeters)
    {
        // A zero, negative or NaN default becomes 1 meter, so the fallback is always positive.
        _defaultRadiusMeters = defaultRadiusMeters > 0d ? defaultRadiusMeters : 1d;
        RadiusText = _defaultRadiusMeters.ToString(CultureInfo.InvariantCulture);
    }

    public double ResolveRadiusMeters()
    {
        // Input is trimmed and parsed with invariant culture, so " 2.5 " gives 2.5, while "abc",
        // "-5", "Infinity" or null give the default.
        return double.TryParse(
            RadiusText?.Trim(),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out double radiusMeters)
            && double.IsFinite(radiusMeters)
            && radiusMeters > 0d
                ? radiusMeters
                : _defaultRadiusMeters;
    }
}
