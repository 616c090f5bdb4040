using Avalonia.Controls;

namespace MITEVEX.Views.Views.Dialogs;

/// <summary>
/// View for the sleep settings warning dialog.
/// </summary>
public partial class SleepSettingsDialogView : UserControl
{
   public SleepSettingsDialogView()
   {
      // Loads the paired XAML layout; without it the dialog renders empty.
      InitializeComponent();
   }
}
