/*
 * Avalonia user control whose constructor only calls InitializeComponent to build its layout.
 */
namespace MITEVEX.Views.Views.KeyFileManager.ApiKeyFields;

using global::Avalonia.Controls;

public partial class LighterApiKeyFieldsView : UserControl
{
    public LighterApiKeyFieldsView()
    {
        InitializeComponent();
    }
}
