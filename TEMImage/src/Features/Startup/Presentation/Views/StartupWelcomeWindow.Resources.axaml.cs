/*
 * Loads the window's XAML markup and registers a path formatter converter plus success, error and
 * warning brushes as window resources, where each brush takes its color from a theme resource key
 * rather than a fixed value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using TEMImage.Features.Projects.Presentation.Converters;

namespace TEMImage.Features.Startup.Presentation.Views
{
    public partial class StartupWelcomeWindow : Window, IStartupWelcomeDialog
    {
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void AddResources()
        {
            Resources["PathFormatterConverter"] = new PathFormatterConverter();
            Resources["SuccessBrush"] = CreateThemeBrush("Color.GreenTeal.Start");
            Resources["ErrorBrush"] = CreateThemeBrush("Material.error");
            Resources["WarningBrush"] = CreateThemeBrush("Color.OrangeAmber.Start");
        }

        private SolidColorBrush CreateThemeBrush(string colorKey)
        {
            var brush = new SolidColorBrush();
            // Binding to the resource observable instead of reading the color once lets the brush
            // pick up a new color whenever the keyed resource changes.
            brush.Bind(SolidColorBrush.ColorProperty, this.GetResourceObservable(colorKey));
            return brush;
        }
    }
}
