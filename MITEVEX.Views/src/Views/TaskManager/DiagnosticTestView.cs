/*
 * Avalonia user control whose constructor only builds its content by calling InitializeComponent.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager
{
    public partial class DiagnosticTestView : UserControl
    {
        public DiagnosticTestView()
        {
            InitializeComponent(true);
        }
    }
}
