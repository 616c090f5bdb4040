/*
 * Asks the user for a numeric range, pre-filled with the current bounds. It exposes the accepted
 * pair through MinValue and MaxValue only after OK passes validation, and at that point it sets a
 * true DialogResult, which closes the modal dialog.
 */
using System.Windows;

namespace TEMImager.Views
{
    public partial class SetMinMaxDialog : Window
    {
        /// <summary>
        /// These stay at their default of zero unless OK succeeds, and they are only ever assigned
        /// together, just before DialogResult becomes true.
        /// </summary>
        public double MinValue { get; private set; }
        public double MaxValue { get; private set; }

        public SetMinMaxDialog(double currentMin, double currentMax)
        {
            InitializeComponent();

            // Pre-fill the text boxes with the current settings
            MinValueTextBox.Text = currentMin.ToString();
            // Both the ToString here and the TryParse in OkButton_Click use the current culture,
            // so unedited values parse back to the same numbers.
            MaxValueTextBox.Text = currentMax.ToString();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Validate the input
            if (double.TryParse(MinValueTextBox.Text, out double min) && double.TryParse(MaxValueTextBox.Text, out double max))
            {
                // Equal bounds are accepted, for example min 5 with max 5. Min 10 with max 2 is
                // rejected, and the window stays open for correction.
                if (max >= min)
                {
                    MinValue = min;
                    MaxValue = max;
                    DialogResult = true; // Close the dialog with OK result
                }
                else
                {
                    MessageBox.Show("Max value cannot be less than Min value.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                // This branch runs when either box fails to parse, for example when it is empty or
                // holds letters. Nothing is assigned and the dialog stays open.
                MessageBox.Show("Please enter valid  values.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
