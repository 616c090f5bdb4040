/*
 * Constructs a user control whose layout is loaded from its paired markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.WalletTransfers
{
    public partial class InternalTransferView : UserControl
    {
        public InternalTransferView()
        {
            // Passing true asks the generated initializer to load that markup.
            InitializeComponent(true);
        }
    }
}
