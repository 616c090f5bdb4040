/*
 * Dialog that chooses between automatic and manual Y-axis limits. The constructor copies the
 * caller's mode and limits into the properties, sets the radio buttons and text boxes, and enables
 * the boxes only in manual mode. On OK, manual mode requires two parsable numbers with min
 * strictly below max. Automatic mode stores NaN in both limits. Cancel leaves the values passed in
 * unchanged.
 */
using System.Windows;
using System.Windows.Controls;

namespace TEMImager.Views
{
    public partial class YAxisSettingsDialog : Window
    {
        public bool IsManual { get; private set; }
        public double MinValue { get; private set; }
        public double MaxValue { get; private set; }

        public YAxisSettingsDialog(bool isManual, double minValue, double maxValue)
        {
            InitializeComponent();
            IsManual = isManual;
            MinValue = minValue;
            MaxValue = maxValue;

            AutomaticRadio.IsChecked = !isManual;
            ManualRadio.IsChecked = isManual;
            MinTextBox.Text = minValue.ToString();
            MaxTextBox.Text = maxValue.ToString();

            // The initial radio state is applied explicitly so that the text boxes start enabled
            // or disabled to match isManual.
            UpdateControls();
        }

        private void UpdateControls()
        {
            // IsChecked is a nullable bool, so comparing it to true treats null as automatic.
            bool manual = ManualRadio.IsChecked == true;
            MinTextBox.IsEnabled = manual;
            MaxTextBox.IsEnabled = manual;
        }

        private void AutomaticRadio_Checked(object sender, RoutedEventArgs e)
        {
            UpdateControls();
        }

        private void ManualRadio_Checked(object sender, RoutedEventArgs e)
        {
            UpdateControls();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // IsManual is set before validation, so a rejected manual entry still leaves it true
            // while the dialog stays open.
            IsManual = ManualRadio.IsChecked == true;
            if (IsManual)
            {
                if (double.TryParse(MinTextBox.Text, out double min) && double.TryParse(MaxTextBox.Text, out double max))
                {
                    // Equal limits are rejected, so for example min 5 and max 5 shows the range
                    // error.
                    if (min >= max)
                    {
                        MessageBox.Show("Min value must be less than max value.", "Invalid Range", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    MinValue = min;
                    MaxValue = max;
                }
                else
                {
                    MessageBox.Show("Please enter valid numeric values for min and max.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            else
            {
                // NaN limits tell the caller to scale the axis automatically instead of using
                // fixed bounds.
                MinValue = double.NaN;
                MaxValue = double.NaN;
            }
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
