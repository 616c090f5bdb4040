/*
 * Avalonia user control code-behind with no logic beyond loading its markup-defined layout on
 * construction.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Balances;

public partial class NftImageDialogView : UserControl
{
    public NftImageDialogView()
    {
        InitializeComponent();
    }
}
