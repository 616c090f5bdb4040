/*
 * Avalonia user control whose code-behind only loads its markup.
 */
using Avalonia.Controls;
#nullable disable
namespace MITEVEX.Views.Views.Dashboards {
    public partial class DashboardHeaderView : UserControl {
        public DashboardHeaderView() {
            // Builds the child controls declared in the XAML.
            this.InitializeComponent();
        }
    }
}
