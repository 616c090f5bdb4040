using Avalonia.Controls;

namespace MITEVEX.Views.Views.Feedback;

public partial class FeedbackView : UserControl
{
    public FeedbackView()
    {
        InitializeComponent();
    }
}
