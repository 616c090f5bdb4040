/*
 * Holds a list of named checkbox options for a filter flyout. Each option keeps no state of its
 * own: it reads and writes its checked value through getter and setter delegates supplied by
 * whoever builds it.
 */
using System.Collections.ObjectModel;

namespace MITEVEX.ViewModels.ViewModels.FilterFlyout
{
    public class FilterFlyoutViewModel
    {
        public ObservableCollection<FilterOption> Filters { get; }

        public FilterFlyoutViewModel(ObservableCollection<FilterOption> filters)
        {
            Filters = filters;
        }
    }

    public class FilterOption
    {
        public string Name { get; }

        private Func<bool> Getter { get; }
        private Action<bool> Setter { get; }

        public FilterOption(string name, Func<bool> getter, Action<bool> setter)
        {
            Name = name;
            Getter = getter;
            Setter = setter;
        }

        /// <summary>
        /// FilterOption raises no change notification, so a bound view sees a new value only when
        /// it reads IsChecked again.
        /// </summary>
        public bool IsChecked
        {
            get => Getter();
            set => Setter(value);
        }
    }
}
