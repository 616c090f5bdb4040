/*
 * Modal text prompt that pre-fills defaultValue and centres on its owner; OK copies the text into
 * InputValue and sets DialogResult true, which closes a ShowDialog window.
 */
using System.Windows;

namespace TEMImager.Views
{
    public partial class CustomInputDialog : Window
    {
        public string InputValue { get; private set; } = string.Empty;

        public CustomInputDialog(string defaultValue = "")
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            InputTextBox.Text = defaultValue;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            InputValue = InputTextBox.Text;
            DialogResult = true;
        }
    }
}
