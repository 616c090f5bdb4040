/*
 * Code-behind for an Avalonia user control whose visual content is defined in its paired markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace MITEVEX.Views.Views.Algos.ProgressInfo
{
    public partial class POVProgressInfoView : UserControl
    {
        public POVProgressInfoView()
        {
            // Loads the paired markup, so elements declared there exist only after this call
            // returns.
            InitializeComponent();
        }
    }
}
