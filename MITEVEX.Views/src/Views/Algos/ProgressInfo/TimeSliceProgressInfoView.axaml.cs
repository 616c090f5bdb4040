/*
 * Avalonia user control code-behind; its constructor only loads the layout defined in its markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Algos.ProgressInfo;

public partial class TimeSliceProgressInfoView : UserControl
{
    public TimeSliceProgressInfoView()
    {
        this.InitializeComponent();
    }
}
