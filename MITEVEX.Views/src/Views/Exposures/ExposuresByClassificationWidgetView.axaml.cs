using Avalonia.Controls;

namespace MITEVEX.Views.Views.Exposures;

public partial class ExposuresByClassificationWidgetView : UserControl
{
    public ExposuresByClassificationWidgetView()
    {
        InitializeComponent();
    }
}
