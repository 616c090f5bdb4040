using Avalonia.Controls;

namespace MITEVEX.Views.Views.Exposures;

public partial class ExposuresByExchangeWidgetView : UserControl
{
    public ExposuresByExchangeWidgetView()
    {
        InitializeComponent();
    }
}
