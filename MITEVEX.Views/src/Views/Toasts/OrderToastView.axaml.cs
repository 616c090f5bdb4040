/*
 * Avalonia user control whose constructor only builds its markup-defined content.
 */
using Avalonia;
using Avalonia.Controls;
using ReactiveUI;
using MITEVEX.Models;

namespace MITEVEX.Views.Views.Toasts;

public partial class OrderToastView : UserControl
{
    public OrderToastView()
    {
        InitializeComponent();
    }
}
