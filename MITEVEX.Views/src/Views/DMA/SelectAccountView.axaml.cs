/*
 * Avalonia user control that loads its declared markup layout when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Views.Views.DMA;

public partial class SelectAccountView : UserControl
{
    public SelectAccountView()
    {
        InitializeComponent();
    }
}
