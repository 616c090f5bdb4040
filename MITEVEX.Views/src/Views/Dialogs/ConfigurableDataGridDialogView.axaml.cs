/*
 * Gives the dialog view a default size of 1200 by 800 and connects in-place title editing to the
 * view model. When the view model's IsEditingName becomes true, the title box gets focus with all
 * of its text selected. Enter or losing focus commits the edit, and Escape cancels it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using MITEVEX.ViewModels.ViewModels.Dialogs;

namespace MITEVEX.Views.Views.Dialogs;

public partial class ConfigurableDataGridDialogView : UserControl
{
    static ConfigurableDataGridDialogView()
    {
        WidthProperty.OverrideDefaultValue<ConfigurableDataGridDialogView>(1200);
        HeightProperty.OverrideDefaultValue<ConfigurableDataGridDialogView>(800);
    }

    public ConfigurableDataGridDialogView()
    {
        InitializeComponent();

        // Only a ConfigurableDataGridDialogViewModel context is hooked. Other contexts get no
        // handler.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is ConfigurableDataGridDialogViewModel vm)
                vm.PropertyChanged += Vm_PropertyChanged;
        };
    }

    private void Vm_PropertyChanged(object? sender, global::System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ConfigurableDataGridDialogViewModel.IsEditingName)) return;
        if (sender is not ConfigurableDataGridDialogViewModel vm || !vm.IsEditingName) return;

        // Runs at Background priority, so focus and selection happen after pending higher-priority
        // UI work.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (this.FindControl<TextBox>("TitleTextBox") is { } tb)
            {
                tb.Focus();
                // For the text "Grid", len is 4, so the caret goes to 4 and the selection spans 0
                // to 4. Typing then replaces the whole title, and null text gives an empty
                // selection.
                var len = tb.Text?.Length ?? 0;
                tb.CaretIndex  = len;
                tb.SelectionStart = 0;
                tb.SelectionEnd   = len;
            }
        }, DispatcherPriority.Background);
    }

    private void TitleTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not ConfigurableDataGridDialogViewModel vm) return;
        if (e.Key == Key.Enter)
        {
            vm.CommitEditName();
            // Marking the key as handled keeps Enter and Escape from bubbling further.
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            vm.CancelEditName();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Leaving the box commits rather than cancels, so clicking elsewhere keeps the typed name.
    /// </summary>
    private void TitleTextBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ConfigurableDataGridDialogViewModel vm)
            vm.CommitEditName();
    }
}
