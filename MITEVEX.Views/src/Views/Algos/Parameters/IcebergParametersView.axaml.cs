/*
 * Avalonia user control with no logic of its own; its layout comes from the paired XAML markup.
 */
using Avalonia.Controls;
using MITEVEX.ViewModels.ViewModels.Algos.Parameters;

namespace MITEVEX.Views.Views.Algos.Parameters
{
    public partial class IcebergParametersView : UserControl
    {
        public IcebergParametersView()
        {
            // Builds the controls declared in the XAML; they do not exist until this runs.
            InitializeComponent();
        }
    }
}
