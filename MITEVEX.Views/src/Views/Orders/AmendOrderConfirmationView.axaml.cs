/*
 * Avalonia user control whose constructor loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Orders
{
    public partial class AmendOrderConfirmationView: UserControl
    {
        public AmendOrderConfirmationView()
        {
            InitializeComponent();
        }
    }
}
