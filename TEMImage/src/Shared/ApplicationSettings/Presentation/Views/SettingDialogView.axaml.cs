/*
 * Code-behind for a settings dialog window that takes its view model through the constructor and
 * closes itself from a click handler.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Views
{
    public partial class SettingDialogView : Window
    {
        public SettingDialogView(SettingDialogViewModel viewModel)
        {
            InitializeComponent();
            // The supplied view model becomes the binding source for the loaded markup.
            DataContext = viewModel;
        }

        private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
    }
}
