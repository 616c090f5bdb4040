/*
 * Chooses a background brush for an InstrumentLinkColor. Each color takes its settable brush when
 * one is set, and otherwise a shared fallback parsed once from a hex string. Non-enum input and
 * unlisted members use DefaultBrush, or transparent if that is unset. When Opacity is below 1 and
 * the chosen brush is a solid color, a new brush with that color and opacity is returned, so the
 * configured or shared brush itself is not changed.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using System.Globalization;

namespace MITEVEX.Views.Converters;

public class InstrumentLinkColorToBrushConverter : IValueConverter
{
    // Opacity of 1 means "no change"
    public double Opacity { get; set; } = 1;

    public IBrush? RedBrush { get; set; }
    public IBrush? BlueBrush { get; set; }
    public IBrush? GreenBrush { get; set; }
    public IBrush? YellowBrush { get; set; }
    public IBrush? PurpleBrush { get; set; }
    public IBrush? OrangeBrush { get; set; }
    public IBrush? PinkBrush { get; set; }
    public IBrush? TealBrush { get; set; }
    public IBrush? BrownBrush { get; set; }
    public IBrush? DefaultBrush { get; set; }

    /// <summary>
    /// These are static, so each fallback is parsed once and shared by every instance. Fading
    /// creates a new brush and does not alter these.
    /// </summary>
    private static readonly IBrush FallbackRed = SolidColorBrush.Parse("#FF453A");
    private static readonly IBrush FallbackBlue = SolidColorBrush.Parse("#0A84FF");
    private static readonly IBrush FallbackGreen = SolidColorBrush.Parse("#30D158");
    private static readonly IBrush FallbackYellow = SolidColorBrush.Parse("#FFD60A");
    private static readonly IBrush FallbackPurple = SolidColorBrush.Parse("#BF5AF2");
    private static readonly IBrush FallbackOrange = SolidColorBrush.Parse("#FF9F0A");
    private static readonly IBrush FallbackPink = SolidColorBrush.Parse("#FF375F");
    private static readonly IBrush FallbackTeal = SolidColorBrush.Parse("#64D2FF");
    private static readonly IBrush FallbackBrown = SolidColorBrush.Parse("#A2845E");
    private static readonly IBrush FallbackDefault = Brushes.Transparent;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not InstrumentLinkColor colorCode)
            return DefaultBrush ?? FallbackDefault;

        IBrush backgroundBrush = colorCode switch
        {
            InstrumentLinkColor.Red => RedBrush ?? FallbackRed,
            InstrumentLinkColor.Blue => BlueBrush ?? FallbackBlue,
            InstrumentLinkColor.Green => GreenBrush ?? FallbackGreen,
            InstrumentLinkColor.Yellow => YellowBrush ?? FallbackYellow,
            InstrumentLinkColor.Purple => PurpleBrush ?? FallbackPurple,
            InstrumentLinkColor.Orange => OrangeBrush ?? FallbackOrange,
            InstrumentLinkColor.Pink => PinkBrush ?? FallbackPink,
            InstrumentLinkColor.Teal => TealBrush ?? FallbackTeal,
            InstrumentLinkColor.Brown => BrownBrush ?? FallbackBrown,
            _ => DefaultBrush ?? FallbackDefault,
        };

        // Only solid-color brushes are faded; a gradient or other brush is returned as is whatever
        // Opacity says. For example, Opacity 0.3 with RedBrush unset returns a new brush of the
        // fallback red at 0.3.
        if (Opacity < 1 && backgroundBrush is ISolidColorBrush solidColorBrush)
            return new SolidColorBrush(solidColorBrush.Color, opacity: Opacity);

        return backgroundBrush;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
