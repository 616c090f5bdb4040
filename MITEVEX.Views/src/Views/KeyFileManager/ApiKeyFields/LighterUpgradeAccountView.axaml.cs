/*
 * Avalonia user control whose constructor only loads the layout defined in its paired XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.KeyFileManager.ApiKeyFields
{
    public partial class LighterUpgradeAccountView : UserControl
    {
        public LighterUpgradeAccountView()
        {
            InitializeComponent();
        }
    }
}
