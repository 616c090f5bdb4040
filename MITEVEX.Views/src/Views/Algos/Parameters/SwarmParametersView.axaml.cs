/*
 * Avalonia user control for swarm parameters; its constructor only loads the paired AXAML layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos.Parameters
{
    public partial class SwarmParametersView : UserControl
    {
        public SwarmParametersView()
        {
            // Builds the controls declared in the AXAML markup.
            InitializeComponent();
        }
    }
}
