/*
 * Avalonia user control whose constructor loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.KeyFileManager.ApiKeyFields;

public partial class HyperLiquidApiKeyFieldsView : UserControl
{
    public HyperLiquidApiKeyFieldsView()
    {
        InitializeComponent();
    }
}
