/*
 * Holds a nullable decimal Value together with a working copy, TempValue, that a popup template
 * can edit while IsEditing is true. Edit copies Value into TempValue and opens editing.
 * AcceptAndClose forwards the chosen decimal to the externally supplied AcceptCommand and closes.
 * CancelAndClose only closes. Nothing in the class assigns Value itself, so an accepted choice
 * reaches Value only if whoever owns AcceptCommand writes it back. Whenever Value changes,
 * OnPropertyChanged mirrors it into TempValue; the remaining properties are plain bindable state
 * for the template.
 */
using CommunityToolkit.Mvvm.Input;

using System.Collections.ObjectModel;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace MITEVEX.Views.Controls
{
    /// <summary>
    /// Works like EditValue, however instead of a value being entered in a textbox, the user can select from a list of pre-defined values
    /// instead.
    /// To do this, simply populate the Items collection with your pre-defined items.
    /// These items are displayed in a comboxbox.
    /// However, the Value is still used to store the actual value after the user chooses an item.
    /// </summary>
    public partial class EditValueWithPopup : TemplatedControl
    {
        public EditValueWithPopup()
        {
        }

        /// <summary>
        /// Stays null unless assigned; AcceptAndClose uses a null-conditional call, so with no
        /// command, accepting just closes the popup.
        /// </summary>
        private IRelayCommand? _acceptCommand;

        /// <summary>
        /// The getter and setter lambdas route through the CLR property, so bindings and
        /// SetAndRaise both read and write the one backing field.
        /// </summary>
        public static readonly DirectProperty<EditValueWithPopup, IRelayCommand?> AcceptCommandProperty =
            AvaloniaProperty.RegisterDirect<EditValueWithPopup, IRelayCommand?>(
                nameof(AcceptCommand),
                o => o.AcceptCommand,
                (o, v) => o.AcceptCommand = v,
                enableDataValidation: false);

        public IRelayCommand? AcceptCommand
        {
            get => _acceptCommand;
            set => SetAndRaise(AcceptCommandProperty, ref _acceptCommand, value);
        }

        /// <summary>
        /// Registered as a styled property with default false, so styles and bindings can set it
        /// through Avalonia's normal value precedence.
        /// </summary>
        public static readonly StyledProperty<bool> ShowIncrementButtonsProperty =
            AvaloniaProperty.Register<EditValueWithPopup, bool>(
                nameof(ShowIncrementButtons),
                defaultValue: false,
                enableDataValidation: false);

        public bool ShowIncrementButtons
        {
            get => GetValue(ShowIncrementButtonsProperty);
            set => SetValue(ShowIncrementButtonsProperty, value);
        }

        /// <summary>
        /// 0m is the unset value reported for this property and matches the backing field's initial
        /// value.
        /// </summary>
        public static readonly DirectProperty<EditValueWithPopup, decimal> IncrementSizeProperty =
            AvaloniaProperty.RegisterDirect<EditValueWithPopup, decimal>(
                nameof(IncrementSize),
                o => o.IncrementSize,
                (o, v) => o.IncrementSize = v,
                0m,
                enableDataValidation: false);

        private decimal _IncrementSize = 0;
        public decimal IncrementSize
        {
            get { return _IncrementSize; }
            set { SetAndRaise(IncrementSizeProperty, ref _IncrementSize, value); }
        }

        public static readonly StyledProperty<bool> ShowApproximateSignProperty =
            AvaloniaProperty.Register<EditValueWithPopup, bool>(
                nameof(ShowApproximateSign),
                defaultValue: false,
                enableDataValidation: false);

        public bool ShowApproximateSign
        {
            get => GetValue(ShowApproximateSignProperty);
            set => SetValue(ShowApproximateSignProperty, value);
        }

        /// <summary>
        /// Each instance starts with its own empty collection, so items can be added to Items
        /// straight away without assigning a collection first; the setter can still replace it,
        /// including with null.
        /// </summary>
        private ObservableCollection<string>? _items = new ObservableCollection<string>();
        public static readonly DirectProperty<EditValueWithPopup, ObservableCollection<string>?> ItemsProperty =
            AvaloniaProperty.RegisterDirect<EditValueWithPopup, ObservableCollection<string>?>(
                nameof(Items),
                o => o.Items,
                (o, v) => o.Items = v,
                enableDataValidation: false);

        public ObservableCollection<string>? Items
        {
            get => _items;
            set => SetAndRaise(ItemsProperty, ref _items, value);
        }

        private string _selectedItem;
        public static readonly DirectProperty<EditValueWithPopup, string> SelectedItemProperty =
            AvaloniaProperty.RegisterDirect<EditValueWithPopup, string>(
                nameof(SelectedItem),
                o => o.SelectedItem,
                (o, v) => o.SelectedItem = v,
                enableDataValidation: false);

        public string SelectedItem
        {
            get => _selectedItem;
            set => SetAndRaise(SelectedItemProperty, ref _selectedItem, value);
        }

        /// <summary>
        /// Set to true by Edit and to false by AcceptAndClose and CancelAndClose; as a direct
        /// property it raises a change notification that the template can bind to.
        /// </summary>
        private bool _IsEditing;
        public static readonly DirectProperty<EditValueWithPopup, bool> IsEditingProperty =
            AvaloniaProperty.RegisterDirect<EditValueWithPopup, bool>(
                nameof(IsEditing),
                o => o.IsEditing,
                (o, v) => o.IsEditing = v,
                enableDataValidation: false);

        public bool IsEditing
        {
            get => _IsEditing;
            set => SetAndRaise(IsEditingProperty, ref _IsEditing, value);
        }

        public static readonly StyledProperty<string?> ButtonContentProperty =
            AvaloniaProperty.Register<EditValueWithPopup, string?>(
                nameof(ButtonContent),
                enableDataValidation: false);

        public string? ButtonContent
        {
            get => GetValue(ButtonContentProperty);
            set => SetValue(ButtonContentProperty, value);
        }

        /// <summary>
        /// The base call runs first so normal property handling still happens; only changes to
        /// ValueProperty are handled here. For example, setting Value to 12.5 makes TempValue 12.5,
        /// and setting Value to null makes TempValue null.
        /// </summary>
        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == ValueProperty)
            {
                // A non-null decimal? arrives boxed as a plain decimal, so the pattern matches any
                // value; null falls through to the else branch.
                if (change.NewValue is decimal newValue)
                    TempValue = newValue;
                else
                    TempValue = null;
            }
        }

        public static readonly DirectProperty<EditValueWithPopup, decimal?> ValueProperty =
            AvaloniaProperty.RegisterDirect<EditValueWithPopup, decimal?>(
                nameof(Value),
                o => o.Value,
                (o, v) => o.Value = v,
                enableDataValidation: false);

        private decimal? _Value;
        public decimal? Value
        {
            get { return _Value; }
            set { SetAndRaise(ValueProperty, ref _Value, value); }
        }

        /// <summary>
        /// Working copy for the edit session, kept apart from Value so that cancelling leaves Value
        /// untouched.
        /// </summary>
        public static readonly DirectProperty<EditValueWithPopup, decimal?> TempValueProperty =
            AvaloniaProperty.RegisterDirect<EditValueWithPopup, decimal?>(
                nameof(TempValue),
                o => o.TempValue,
                (o, v) => o.TempValue = v,
                enableDataValidation: false);

        private decimal? _TempValue;
        public decimal? TempValue
        {
            get { return _TempValue; }
            set { SetAndRaise(TempValueProperty, ref _TempValue, value); }
        }

        /// <summary>
        /// The toolkit's source generator turns each [RelayCommand] method into a public command
        /// property (EditCommand, AcceptAndCloseCommand, CancelAndCloseCommand), which is why the
        /// class is partial.
        /// </summary>
        [RelayCommand]
        private void Edit()
        {
            // Refreshing TempValue from Value on every open discards any edits left over from a
            // cancelled session, because CancelAndClose does not reset TempValue.
            TempValue = Value;
            IsEditing = true;
        }

        /// <summary>
        /// The generated command takes a decimal parameter, the value chosen in the template, and
        /// passes it on unchanged.
        /// </summary>
        [RelayCommand]
        private void AcceptAndClose(decimal value)
        {
            // Execute is called directly, without a CanExecute check, and runs before IsEditing is
            // cleared.
            AcceptCommand?.Execute(value);
            IsEditing = false;
        }

        [RelayCommand]
        private void CancelAndClose()
        {
            IsEditing = false;
        }
    }
}
