/*
 * Code-behind for a user control whose layout is defined in its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace MITEVEX.Views.Views.KeyFileManager.ApiKeyFields
{
    public partial class ApiKeyFieldsView : UserControl
    {
        public ApiKeyFieldsView()
        {
            // Builds the control's content from markup when it is constructed.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
