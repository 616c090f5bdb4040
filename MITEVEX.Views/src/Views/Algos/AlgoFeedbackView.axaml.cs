/*
 * Avalonia user control whose constructor builds its content from the paired XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos;

public partial class AlgoFeedbackView : UserControl
{
    public AlgoFeedbackView()
    {
        InitializeComponent(true);
    }
}
