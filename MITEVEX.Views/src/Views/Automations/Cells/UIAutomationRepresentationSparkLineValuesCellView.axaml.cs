using Avalonia.Controls;
using MITEVEX.Core.Views.Controls;
using MITEVEX.Models.EngineModels.Automations;

namespace MITEVEX.Views.Views.Automations.Cells
{
    public partial class UIAutomationRepresentationSparkLineValuesCellView : UserControl
    {
        public UIAutomationRepresentationSparkLineValuesCellView()
        {
            // Loads the markup; the spark line is enabled only while the row's State equals
            // AutomationState.Running.
            InitializeComponent();
        }
    }
}
