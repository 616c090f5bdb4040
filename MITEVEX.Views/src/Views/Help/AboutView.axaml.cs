/*
 * Avalonia user control whose content is defined in its paired markup.
 */
namespace MITEVEX.Views.Views.Help
{
  public partial class AboutView : Avalonia.Controls.UserControl
  {
    public AboutView()
    {
      // Loads the XAML layout; child controls exist after this call.
      InitializeComponent();
    }
  }
}
