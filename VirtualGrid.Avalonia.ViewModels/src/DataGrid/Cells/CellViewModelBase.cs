/*
 * Base for cell view models that report changes through INotifyPropertyChanged, with a batching
 * mode: between BeginPresentationUpdate and the matching EndPresentationUpdate, notifications are
 * recorded as bits in _pendingProperties and raised only when the outermost batch ends. Subclasses
 * set UsesValuePropertyNotifications to get per-property events; otherwise each value update
 * raises one event for all properties. ResetForRecycling clears the cell so a pooled instance can
 * be reused.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Cells
{
    public abstract class CellViewModelBase : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Bit just above the six indexed properties (bits 0 to 5); set when null or an unlisted
        /// name is notified during a batch, and then one all-properties event replaces the
        /// individual ones.
        /// </summary>
        private const int AllProperties = 1 << 6;
        /// <summary>
        /// An empty property name tells bindings that every property changed.
        /// </summary>
        private static readonly PropertyChangedEventArgs AllPropertiesChanged = new(string.Empty);
        /// <summary>
        /// Order must match the indexes in NotifyProperty, because bit i of _pendingProperties
        /// raises element i.
        /// </summary>
        private static readonly PropertyChangedEventArgs[] PresentationProperties =
        {
            new("Value"),
            new(nameof(UntypedValue)),
            new(nameof(HasValue)),
            new(nameof(ColumnSettings)),
            new(nameof(GridSettings)),
            new(nameof(Sentiment))
        };

        private StandardColumnSettingsViewModel? _columnSettings;
        private SettingsViewModel? _gridSettings;
        private Sentiment _sentiment;
        private int _updateDepth;
        private int _pendingProperties;

        public StandardColumnSettingsViewModel? ColumnSettings
        {
            get { return _columnSettings; }
            // Rejects null even though the property type is nullable; only ResetForRecycling
            // clears the field, by writing it directly.
            protected set { this.SetProperty(ref _columnSettings, value ?? throw new System.ArgumentNullException(nameof(value))); }
        }

        public SettingsViewModel? GridSettings
        {
            get { return _gridSettings; }
            internal set { this.SetProperty(ref _gridSettings, value); }
        }

        public Sentiment Sentiment
        {
            get { return _sentiment; }
            protected set { this.SetProperty(ref _sentiment, value); }
        }

        protected CellViewModelBase(StandardColumnSettingsViewModel settings, Sentiment sentiment)
        {
            _columnSettings = settings ?? throw new System.ArgumentNullException(nameof(settings));
            _sentiment = sentiment;
        }

        public abstract object? UntypedValue { get; }

        internal object? ReuseKey { get; set; }

        public virtual bool SupportsRecycling => false;
        protected virtual bool UsesValuePropertyNotifications => false;

        internal void ResetForRecycling()
        {
            ResetValueForRecycling();
            _columnSettings = null;
            _gridSettings = null;
            _sentiment = Sentiment.Neutral;
            ReuseKey = null;
            // Outside an open batch this raises the all-properties event at once, so listeners see
            // the cleared state immediately.
            RaiseAllPropertiesChanged();
        }

        protected virtual void ResetValueForRecycling()
        {
        }

        public bool HasValue => UntypedValue != null;

        public abstract void Update(object? value, StandardColumnSettingsViewModel settings, Sentiment sentiment);

        /// <summary>
        /// The default refuses in-place updates; CellViewModel&lt;T&gt; accepts null or a T.
        /// </summary>
        internal virtual bool CanUpdate(object? value) => false;

        protected void UpdatePresentationState(StandardColumnSettingsViewModel settings, Sentiment sentiment)
        {
            // With per-property notifications the setters notify only for values that actually
            // changed; otherwise the fields are written silently, since
            // RaiseValuePropertiesChanged will raise one all-properties event.
            if (UsesValuePropertyNotifications)
            {
                ColumnSettings = settings;
                Sentiment = sentiment;
                return;
            }

            _columnSettings = settings ?? throw new System.ArgumentNullException(nameof(settings));
            _sentiment = sentiment;
        }

        internal void BeginPresentationUpdate()
        {
            _updateDepth++;
        }

        internal void EndPresentationUpdate()
        {
            // Only the outermost End flushes; each Begin needs exactly one End, or pending
            // notifications stay queued.
            if (--_updateDepth != 0)
            {
                return;
            }

            int pending = _pendingProperties;
            _pendingProperties = 0;

            if ((pending & AllProperties) != 0)
            {
                PropertyChanged?.Invoke(this, AllPropertiesChanged);
                return;
            }

            // Example: pending 0b000101 raises Value and then HasValue, in array order rather than
            // the order they were queued.
            for (int i = 0; i < PresentationProperties.Length; i++)
            {
                if ((pending & (1 << i)) != 0)
                {
                    PropertyChanged?.Invoke(this, PresentationProperties[i]);
                }
            }
        }

        protected void RaiseAllPropertiesChanged()
        {
            NotifyProperty(null);
        }

        protected void RaiseValuePropertiesChanged(bool hadValue)
        {
            if (!UsesValuePropertyNotifications)
            {
                RaiseAllPropertiesChanged();
                return;
            }

            NotifyProperty("Value");
            NotifyProperty(nameof(UntypedValue));
            // HasValue is announced only when it flipped, for example from null to a value.
            if (hadValue != HasValue)
            {
                NotifyProperty(nameof(HasValue));
            }
        }

        private void NotifyProperty(string? name)
        {
            int propertyIndex = name switch
            {
                "Value" => 0,
                nameof(UntypedValue) => 1,
                nameof(HasValue) => 2,
                nameof(ColumnSettings) => 3,
                nameof(GridSettings) => 4,
                nameof(Sentiment) => 5,
                _ => -1
            };

            if (_updateDepth > 0)
            {
                // Repeats of the same property within a batch merge into one bit, so it is raised
                // once.
                _pendingProperties |= propertyIndex < 0 ? AllProperties : 1 << propertyIndex;
                return;
            }

            // Names outside the table, such as a subclass property, get new event args each time.
            PropertyChanged?.Invoke(
                this,
                propertyIndex >= 0
                    ? PresentationProperties[propertyIndex]
                    : string.IsNullOrEmpty(name) ? AllPropertiesChanged : new PropertyChangedEventArgs(name));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Equal values leave the field alone and raise nothing; the property name comes from
            // CallerMemberName.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            NotifyProperty(propertyName);
            return true;
        }

        public abstract string GetCellValueAsString();

        /// <summary>
        /// A cell view that binds the cell itself as text shows its value.
        /// </summary>
        public override string ToString() => GetCellValueAsString() ?? string.Empty;
    }
}
