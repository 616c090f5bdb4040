/*
 * Holds one cell's value as T and lets a cell be refilled in place with a new value and settings,
 * while the base class holds back the resulting change notifications until the update finishes.
 */
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Cells
{
    public abstract class CellViewModel<T> : CellViewModelBase
    {
        private T _value;

        protected CellViewModel(T value, StandardColumnSettingsViewModel settings, Sentiment sentiment)
            : base(settings, sentiment)
        {
            _value = value;
        }

        public T Value => _value;

        public override object? UntypedValue => _value;

        public override void Update(object? value, StandardColumnSettingsViewModel settings, Sentiment sentiment)
        {
            // Captured before the value changes so the base can tell whether HasValue flipped and
            // announce it only then.
            bool hadValue = HasValue;
            BeginPresentationUpdate();
            try
            {
                if (value is T typed)
                {
                    _value = typed;
                }
                else if (value == null)
                {
                    _value = default!;
                }
                else
                {
                    // Reached only for a non-null value that is not T, so this cast throws
                    // InvalidCastException; CanUpdate lets callers check first.
                    _value = (T)value;
                }

                UpdatePresentationState(settings, sentiment);
                RaiseValuePropertiesChanged(hadValue);
            }
            finally
            {
                // Runs even when the cast throws, so the batch depth is restored and later
                // notifications are not held back.
                EndPresentationUpdate();
            }
        }

        internal override bool CanUpdate(object? value)
        {
            return value == null || value is T;
        }

        protected override void ResetValueForRecycling()
        {
            _value = default!;
        }

        public override string GetCellValueAsString()
        {
            return Value?.ToString()!;
        }
    }
}
