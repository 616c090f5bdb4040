/*
 * Code-behind for a group header cell control; its visual content comes entirely from the paired
 * XAML file.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace MITEVEX.Views.Views.KeyFileManager.ApiKeyGrid.Cells
{
    public partial class ApiKeyWithExchangeLoadUnloadGroupHeaderCellView : UserControl
    {
        public ApiKeyWithExchangeLoadUnloadGroupHeaderCellView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads the markup onto this instance, so the constructor must call it before the control
        /// is used.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
