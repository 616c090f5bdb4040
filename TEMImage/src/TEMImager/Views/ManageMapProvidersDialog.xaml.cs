/*
 * Shows a WPF dialog where the user can rename, re-point or remove the entries held by a
 * MapProviderManager. The constructor loads the markup by URI, looks up the named controls, binds
 * the list to the manager's collection and wires the handlers. Selecting an entry fills the detail
 * panel through UpdateDetailPanel, which also locks editing for default providers. Save and Remove
 * validate the input, call the manager, and on success set ProvidersModified, which stays readable
 * after the dialog closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MapProviders;

namespace TEMImager.Views
{
    /// <summary>
    /// Interaction logic for ManageMapProvidersDialog.xaml.
    /// </summary>
    public partial class ManageMapProvidersDialog : Window
    {
        /// <summary>
        /// Relative pack URI given to Application.LoadComponent, so the markup must sit at this
        /// path inside the TEMImage component.
        /// </summary>
        private static readonly Uri DialogResourceUri = new Uri("/TEMImage;component/views/managemapprovidersdialog.xaml", UriKind.Relative);

        private readonly MapProviderManager manager;
        private readonly ListView providersListView;
        private readonly TextBox nameTextBox;
        private readonly TextBox urlTextBox;
        private readonly TextBlock infoTextBlock;
        private readonly Button saveButton;
        private readonly Button removeButton;
        private readonly Button closeButton;

        /// <summary>
        /// Set to true after any successful save or remove and never set back to false while the
        /// dialog is open.
        /// </summary>
        public bool ProvidersModified { get; private set; }

        public ManageMapProvidersDialog(MapProviderManager manager)
        {
            this.manager = manager ?? throw new ArgumentNullException(nameof(manager));

            // Must run before the FindName lookups below, otherwise they find nothing and the
            // fields end up null.
            Application.LoadComponent(this, DialogResourceUri);

            providersListView = (ListView)FindName("ProvidersListView");
            nameTextBox = (TextBox)FindName("NameTextBox");
            urlTextBox = (TextBox)FindName("UrlTextBox");
            infoTextBlock = (TextBlock)FindName("InfoTextBlock");
            saveButton = (Button)FindName("SaveButton");
            removeButton = (Button)FindName("RemoveButton");
            closeButton = (Button)FindName("CloseButton");

            // Populate list
            providersListView.ItemsSource = manager.MapProviders;
            // Subscribed before the first entry is selected below, so that selection raises this
            // event and fills the detail panel.
            providersListView.SelectionChanged += ProvidersListView_SelectionChanged;

            saveButton.Click += SaveButton_Click;
            removeButton.Click += RemoveButton_Click;
            closeButton.Click += (_, _) => Close();

            if (manager.MapProviders.Count > 0)
            {
                providersListView.SelectedItem = manager.MapProviders.First();
            }
            else
            {
                // With an empty collection no selection event fires, so the panel is cleared and
                // locked here directly.
                UpdateDetailPanel(null);
            }
        }

        private void ProvidersListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateDetailPanel(providersListView.SelectedItem as MapProviderEntry);
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (providersListView.SelectedItem is not MapProviderEntry entry)
            {
                MessageBox.Show("Select a map provider first.", "Manage Map Providers", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Clears an earlier "Saved." message so a later failed attempt does not leave stale
            // success text on screen.
            infoTextBlock.Text = string.Empty;

            // Validate
            var newName = nameTextBox.Text.Trim();
            var newUrl = urlTextBox.Text.Trim();
            // Checked after trimming, so input made only of spaces becomes empty and is rejected.
            if (string.IsNullOrWhiteSpace(newName) || string.IsNullOrWhiteSpace(newUrl))
            {
                MessageBox.Show("Name and URL are required.", "Manage Map Providers", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Check duplicates
            if (manager.MapProviders.Any(p => p != entry && string.Equals(p.Name, newName, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("Another provider already uses this name.", "Manage Map Providers", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (manager.MapProviders.Any(p => p != entry && string.Equals(p.Url, newUrl, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("Another provider already uses this URL.", "Manage Map Providers", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The manager can still reject the change; if it returns an empty error the failure is
            // silent and no message is shown.
            if (!manager.UpdateMapProvider(entry, newName, newUrl, out var error))
            {
                if (!string.IsNullOrWhiteSpace(error))
                {
                    MessageBox.Show(error, "Manage Map Providers", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return;
            }

            ProvidersModified = true;
            infoTextBlock.Text = "Saved.";
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (providersListView.SelectedItem is not MapProviderEntry entry)
            {
                MessageBox.Show("Select a map provider first.", "Manage Map Providers", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only an explicit Yes goes ahead; any other result, including closing the box,
            // cancels the removal.
            if (MessageBox.Show($"Remove '{entry.Name}'?", "Manage Map Providers", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            if (!manager.RemoveMapProvider(entry, out var error))
            {
                if (!string.IsNullOrWhiteSpace(error))
                {
                    MessageBox.Show(error, "Manage Map Providers", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return;
            }

            ProvidersModified = true;
            // Selection moves to the first remaining entry, or to null when none remain.
            // UpdateDetailPanel is also called directly, so the panel reflects the new selection
            // even if no selection change event is raised.
            var first = manager.MapProviders.FirstOrDefault();
            providersListView.SelectedItem = first;
            UpdateDetailPanel(first);
            infoTextBlock.Text = string.Empty;
        }

        /// <summary>
        /// A null entry means nothing is selected, so both text boxes are cleared and made
        /// read-only and both buttons are disabled.
        /// </summary>
        private void UpdateDetailPanel(MapProviderEntry entry)
        {
            if (entry == null)
            {
                nameTextBox.Text = string.Empty;
                urlTextBox.Text = string.Empty;
                nameTextBox.IsReadOnly = true;
                urlTextBox.IsReadOnly = true;
                saveButton.IsEnabled = false;
                removeButton.IsEnabled = false;
                infoTextBlock.Text = string.Empty;
                return;
            }

            nameTextBox.Text = entry.Name;
            urlTextBox.Text = entry.Url;

            // Entries that the manager's static check marks as default are shown read-only, with
            // Save and Remove disabled and an explanatory note.
            var isDefault = MapProviderManager.IsDefaultProvider(entry);
            nameTextBox.IsReadOnly = isDefault;
            urlTextBox.IsReadOnly = isDefault;
            saveButton.IsEnabled = !isDefault;
            removeButton.IsEnabled = !isDefault;
            infoTextBlock.Text = isDefault ? "OpenStreetMap is always available and cannot be edited or removed." : string.Empty;
        }
    }
}
