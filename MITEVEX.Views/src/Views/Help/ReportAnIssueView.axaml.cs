/*
 * Code-behind for an Avalonia user control defined in AXAML.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Help;

public partial class ReportAnIssueView : UserControl
{
    public ReportAnIssueView()
    {
        // Loads the paired markup.
        InitializeComponent();
    }
}
