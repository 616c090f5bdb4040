/*
 * Dialog for choosing the GPS position source: OK records whether the station radio button is
 * checked in UseStationData, then closes returning true.
 */
using System.Windows;

namespace TEMImager.Views
{
    public partial class ExportGpsPositionsWindow : Window
    {
        public bool UseStationData { get; private set; } = true;

        public ExportGpsPositionsWindow()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            UseStationData = StationRadio.IsChecked == true;
            DialogResult = true;
        }
    }
}
