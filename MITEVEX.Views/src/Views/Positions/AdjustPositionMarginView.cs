/*
 * Avalonia user control built entirely from its markup layout.
 */
namespace MITEVEX.Views.Views.Positions
{
    public partial class AdjustPositionMarginView : Avalonia.Controls.UserControl
    {
        public AdjustPositionMarginView()
        {
            // Passing true loads the markup content.
            InitializeComponent(true);
        }
    }
}
