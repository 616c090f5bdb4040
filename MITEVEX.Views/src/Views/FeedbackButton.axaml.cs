using Avalonia.Controls;

namespace MITEVEX.Views.Views;

/// <summary>
///     A status icon button with a feedback icon and the latest status message,
///     styled by the severity of that message.
/// </summary>
public partial class FeedbackButton : UserControl
{
    public FeedbackButton()
    {
        // Loads the markup; the parent must supply the FeedbackViewModel DataContext.
        InitializeComponent();
    }
}
