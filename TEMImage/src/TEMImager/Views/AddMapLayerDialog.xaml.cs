/*
 * Code-behind for a WPF dialog that collects a map provider name and URL, optionally pre-filled
 * for editing. The two text boxes are looked up from the XAML by name at construction. When name
 * editing is disabled, the name box is read-only and OK also checks the name. The caller reads the
 * trimmed values after the dialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TEMImager.Views
{
    public partial class AddMapLayerDialog : Window
    {
        /// <summary>
        /// Set once in the constructor. When false, the name box is read-only and OkButton_Click
        /// requires the name to equal "OpenStreetMap".
        /// </summary>
        private readonly bool allowNameEdit;
        private readonly TextBox providerNameTextBox;
        private readonly TextBox providerUrlTextBox;

        /// <summary>
        /// Both values are trimmed on every read, so surrounding whitespace is never returned and
        /// an all-space entry counts as empty during validation.
        /// </summary>
        public string ProviderName => providerNameTextBox.Text.Trim();
        public string ProviderUrl => providerUrlTextBox.Text.Trim();

        /// <summary>
        /// Parameterless form for adding a new layer: both fields start empty, the name is editable
        /// and the title becomes "Add New Map Layer".
        /// </summary>
        public AddMapLayerDialog() : this(null, null, true)
        {
        }

        public AddMapLayerDialog(string initialName, string initialUrl, bool allowNameEdit = true)
        {
            InitializeComponent();
            this.allowNameEdit = allowNameEdit;
            // InitializeComponent must run first so the XAML elements exist; the casts throw if an
            // element with that name is missing or is not a TextBox.
            providerNameTextBox = (TextBox)FindName("ProviderNameTextBox");
            providerUrlTextBox = (TextBox)FindName("ProviderUrlTextBox");
            
            // Null initial values become empty strings so the text boxes never receive null.
            providerNameTextBox.Text = initialName ?? string.Empty;
            providerUrlTextBox.Text = initialUrl ?? string.Empty;
            
            // If name editing is not allowed, make the name field read-only
            providerNameTextBox.IsReadOnly = !allowNameEdit;
            // Read-only alone keeps the normal text colour, so the gray foreground and tooltip
            // show the user why the field cannot be changed.
            if (!allowNameEdit)
            {
                providerNameTextBox.Foreground = Brushes.Gray;
                providerNameTextBox.ToolTip = "The default provider cannot be renamed.";
            }
            
            // The title follows only from the initial name: a null or whitespace name means "add",
            // anything else means "edit".
            Title = string.IsNullOrWhiteSpace(initialName) ? "Add New Map Layer" : "Edit Map Provider";
        }

        /// <summary>
        /// Checks run in order (name, URL, locked name), and the first failure shows a warning and
        /// leaves the dialog open.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(ProviderName))
            {
                MessageBox.Show("Please enter a provider name.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(ProviderUrl))
            {
                MessageBox.Show("Please enter a provider URL.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The comparison is ordinal and case-sensitive on the trimmed text, so "openstreetmap"
            // is rejected.
            if (!allowNameEdit && ProviderName != "OpenStreetMap")
            {
                MessageBox.Show("The default provider name must remain 'OpenStreetMap'.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// A false result tells the caller to discard the text box values.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
