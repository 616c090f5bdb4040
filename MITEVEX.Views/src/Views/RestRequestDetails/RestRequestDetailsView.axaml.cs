/*
 * Avalonia user control code-behind that only builds its markup-defined UI.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.RestRequestDetails;

public partial class RestRequestDetailsView : UserControl
{
    public RestRequestDetailsView()
    {
        // Loads the paired AXAML markup into this control.
        InitializeComponent();
    }
}
