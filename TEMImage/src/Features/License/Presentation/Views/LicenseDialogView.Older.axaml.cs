/*
 * Window for the license dialog. Construction loads the markup, subscribes handlers for pointer,
 * key and load events, then calls CopyTextToClipboard. Two click handlers await OpenLink calls for
 * the product and support pages.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using TEMImage.Shared.Utilities.UI;

namespace TEMImage.Features.License.Presentation.Views
{
    public partial class LicenseDialogView : Window, IDisposable
    {
        public LicenseDialogView()
        {
            InitializeComponent();
            this.PointerPressed += LicenseDialogView_PointerPressed;
            this.KeyDown += LicenseDialogView_KeyDown;
            this.Loaded += LicenseDialogView_Loaded;

            // Runs during construction, so before Loaded fires and before the window is shown.
            CopyTextToClipboard();
        }

        private async void OpenProductLink_OnClick(object? sender, RoutedEventArgs e)
        {
            await OpenLink.OpenProductPageAsync();
        }

        private async void OpenSupport_OnClick(object? sender, RoutedEventArgs e)
        {
            await OpenLink.OpenSupportAsync();
        }
    }
}
