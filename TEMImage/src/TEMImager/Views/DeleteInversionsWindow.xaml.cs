/*
 * A checklist dialog for choosing inversions to delete. InversionSelectionItem holds a name, two
 * counts and a selection flag that raises change notifications. The window wraps the items in an
 * ObservableCollection, sorted by model count from high to low and then by name without regard to
 * case. It listens to each item's PropertyChanged so the bound SelectedCount stays current. Delete
 * returns DialogResult true only when at least one item is selected, and the caller then reads
 * SelectedInversionNames.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace TEMImager.Views
{
    /// <summary>
    /// The constructor writes _isSelected directly, so no change event fires while the item is
    /// being built.
    /// </summary>
    public class InversionSelectionItem : INotifyPropertyChanged
    {
        public InversionSelectionItem(string name, int modelCount, int lineCount, bool isSelected = false)
        {
            Name = name;
            ModelCount = modelCount;
            LineCount = lineCount;
            _isSelected = isSelected;
        }

        public string Name { get; }
        public int ModelCount { get; }
        public int LineCount { get; }
        /// <summary>
        /// For example, name "Inv1" with 12 models and 3 lines gives "Inv1 (12 models, 3 lines)".
        /// </summary>
        public string Summary => $"{Name} ({ModelCount} models, {LineCount} lines)";

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Skipping unchanged values means listeners, and so SelectedCount, react only to
                // real toggles.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    public partial class DeleteInversionsWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public ObservableCollection<InversionSelectionItem> Inversions { get; }

        public int SelectedCount
        {
            get => _selectedCount;
            private set
            {
                if (_selectedCount == value) return;
                _selectedCount = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedCount)));
            }
        }

        /// <summary>
        /// A new list is built on every read, in the same sorted order as Inversions.
        /// </summary>
        public IReadOnlyList<string> SelectedInversionNames =>
            Inversions.Where(i => i.IsSelected)
                      .Select(i => i.Name)
                      .ToList();

        private int _selectedCount;

        public DeleteInversionsWindow(IEnumerable<InversionSelectionItem> inversionOptions)
        {
            InitializeComponent();

            // A null argument gives an empty collection. With model counts 5 "b", 5 "A" and 9 "c",
            // the order is c, A, b.
            var ordered = inversionOptions?
                .OrderByDescending(i => i.ModelCount)
                .ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase);

            Inversions = new ObservableCollection<InversionSelectionItem>(ordered ?? Enumerable.Empty<InversionSelectionItem>());

            // Only items present now are subscribed, and this is what keeps SelectedCount in step
            // with checkbox toggles.
            foreach (var item in Inversions)
                item.PropertyChanged += OnItemPropertyChanged;

            // Binding against the window itself exposes Inversions and SelectedCount to the XAML.
            DataContext = this;
            UpdateSelectionCount();
        }

        private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InversionSelectionItem.IsSelected))
                UpdateSelectionCount();
        }

        private void UpdateSelectionCount()
        {
            // The count is recomputed over all items on each call.
            SelectedCount = Inversions.Count(i => i.IsSelected);
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var inv in Inversions)
                inv.IsSelected = true;
            UpdateSelectionCount();
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var inv in Inversions)
                inv.IsSelected = false;
            UpdateSelectionCount();
        }

        private void DeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, the dialog stays open and the caller never sees a true
            // result.
            if (!Inversions.Any(i => i.IsSelected))
            {
                MessageBox.Show(this, "Select at least one inversion to delete.", "Nothing Selected",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
