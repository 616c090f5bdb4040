/*
 * Avalonia user control that only loads its markup-defined layout when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace MITEVEX.Views.Views.Algos.ProgressInfo;
public partial class IcebergProgressInfoView : UserControl
{
    public IcebergProgressInfoView()
    {
        InitializeComponent();
    }
}
