/*
 * Avalonia user control whose constructor loads its XAML-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.RestRequestDetails;

public partial class RequestorHealthGridView : UserControl
{
    public RequestorHealthGridView()
    {
        InitializeComponent();
    }
}
