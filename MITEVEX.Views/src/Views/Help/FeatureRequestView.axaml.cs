/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Help;

public partial class FeatureRequestView : UserControl
{
    public FeatureRequestView()
    {
        // Builds the controls declared in the paired .axaml markup.
        InitializeComponent();
    }
}
