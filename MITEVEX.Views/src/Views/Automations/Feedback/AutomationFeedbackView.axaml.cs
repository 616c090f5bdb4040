/*
 * Code-behind that only loads the XAML layout of this view.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Automations.Feedback;

public partial class AutomationFeedbackView : UserControl
{
    public AutomationFeedbackView()
    {
        this.InitializeComponent();
    }
}
