/*
 * Window that only loads its layout defined in XAML and holds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TEMImager.Views;

public partial class LicenseProgressWindow : Window
{
    public LicenseProgressWindow()
    {
        InitializeComponent();
    }
}
