/*
 * Modal dialog that edits the minimum and maximum of the X, Y and Rhoa axes. The constructor shows
 * the current limits in six text boxes. OK copies them into the read-only properties only when all
 * six parse and each maximum is at least its minimum. Until OK succeeds the properties keep their
 * default of zero, so a caller should read them only after ShowDialog returns true.
 */
using System.Windows;

namespace TEMImager.Views
{
    /// <summary>
    /// Interaction logic for VoltageAxisSettings.xaml
    /// </summary>
    public partial class VoltageAxisSettings : Window
    {
        public double MinX { get; private set; }
        public double MaxX { get; private set; }
        public double MinY { get; private set; }
        public double MaxY { get; private set; }
        public double MinRhoa { get; private set; }
        public double MaxRhoa { get; private set; }

        public VoltageAxisSettings(double currentMinX, double currentMaxX, double currentMinY, double currentMaxY, double currentMinRhoa, double currentMaxRhoa)
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // ToString uses the current culture, which matches double.TryParse when the values are
            // read back.
            MinXTextBox.Text = currentMinX.ToString();
            MaxXTextBox.Text = currentMaxX.ToString();
            MinYTextBox.Text = currentMinY.ToString();
            MaxYTextBox.Text = currentMaxY.ToString();
            MinRhoaTextBox.Text = currentMinRhoa.ToString();
            MaxRhoaTextBox.Text = currentMaxRhoa.ToString();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The && chain stops at the first box that fails to parse, and any failure shows the
            // numeric-input error.
            if (double.TryParse(MinXTextBox.Text, out double minX) &&
                double.TryParse(MaxXTextBox.Text, out double maxX) &&
                double.TryParse(MinYTextBox.Text, out double minY) &&
                double.TryParse(MaxYTextBox.Text, out double maxY) &&
                double.TryParse(MinRhoaTextBox.Text, out double minRhoa) &&
                double.TryParse(MaxRhoaTextBox.Text, out double maxRhoa))
            {
                // Equal limits are accepted, so for example a min of 10 and a max of 10 passes.
                if (maxX >= minX && maxY >= minY && maxRhoa >= minRhoa)
                {
                    MinX = minX;
                    MaxX = maxX;
                    MinY = minY;
                    MaxY = maxY;
                    MinRhoa = minRhoa;
                    MaxRhoa = maxRhoa;
                    // Setting DialogResult on a window opened with ShowDialog closes it and makes
                    // ShowDialog return true.
                    DialogResult = true;
                }
                else
                {
                    // On a range error the dialog stays open and no property is changed.
                    MessageBox.Show("Ensure that Max values are greater than or equal to Min values.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("Please enter valid numeric values.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel leaves every property at its default and makes ShowDialog return false.
            DialogResult = false;
        }
    }
}
