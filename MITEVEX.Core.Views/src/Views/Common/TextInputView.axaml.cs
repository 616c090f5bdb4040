using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MITEVEX.Core.Views.Views.Common;

public partial class TextInputView : UserControl
{
    public TextInputView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Focus is set on load, once the box is in the visual tree and can take it.
    /// </summary>
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        InputTextBox.Focus();
        // Selecting the existing text lets the first keystroke replace it.
        InputTextBox.SelectAll();
    }
}
