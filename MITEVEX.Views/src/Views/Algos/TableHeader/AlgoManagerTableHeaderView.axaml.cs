/*
 * Avalonia user control whose constructor loads its paired markup through InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Data;

namespace MITEVEX.Views.Views.Algos.TableHeader;

public partial class AlgoManagerTableHeaderView : UserControl
{
    public AlgoManagerTableHeaderView()
    {
        InitializeComponent();
    }
}
