/*
 * Shows a caller-supplied prompt with optional initial text. Its DialogResult tells OK from
 * Cancel, and the typed text is readable through InputText afterwards.
 */
using System.Windows;
using System.Windows.Controls;

namespace TEMImager.Views
{
    public partial class SimpleInputDialog : Window
    {
        /// <summary>
        /// This reads the box directly, so it returns the text even after Cancel. Check
        /// DialogResult to tell the two apart.
        /// </summary>
        public string InputText => this.InputBox.Text;

        public SimpleInputDialog(string prompt, string? initialText = null)
        {
            InitializeComponent();
            this.PromptText.Text = prompt;
            this.InputBox.Text = initialText ?? string.Empty;
            // Focus and selection wait for Loaded so the box can take them, and typing then
            // replaces the initial text.
            this.Loaded += (s, e) => {
                this.InputBox.Focus();
                this.InputBox.SelectAll();
            };
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
