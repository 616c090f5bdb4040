/*
 * Avalonia user control that loads its XAML-defined layout when constructed.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.KeyFileManager.ApiKeyFields
{
    public partial class CoinbaseApiKeyFieldsView : UserControl
    {
        public CoinbaseApiKeyFieldsView()
        {
            InitializeComponent();
        }
    }
}
