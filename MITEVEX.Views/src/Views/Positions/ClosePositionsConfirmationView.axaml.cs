/*
 * Avalonia user control whose constructor only loads the layout defined in its markup.
 */
using Avalonia.Controls;
using Avalonia.Threading;

namespace MITEVEX.Views.Views.Positions;

public partial class ClosePositionsConfirmationView : UserControl
{
    public ClosePositionsConfirmationView()
    {
        InitializeComponent();
    }
}
