/*
 * Code-behind for a user control whose constructor only loads the layout defined in its markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using MITEVEX.Core.Views.Behaviors;

namespace MITEVEX.Views.Views.KeyFileManager;

public partial class KeyFilePasswordView : UserControl
{
    public KeyFilePasswordView()
    {
        InitializeComponent();
    }
}
