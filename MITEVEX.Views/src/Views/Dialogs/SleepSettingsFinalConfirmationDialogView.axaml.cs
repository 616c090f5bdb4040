/*
 * Avalonia user control whose constructor only builds the visual tree declared in its markup file.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Dialogs;

public partial class SleepSettingsFinalConfirmationDialogView : UserControl
{
    public SleepSettingsFinalConfirmationDialogView()
    {
        InitializeComponent();
    }
}
