/*
 * Multi-binding converter that reports whether a dockable has other visible dockables to its left
 * in its dock. It expects exactly two values, the dock first and the dockable second. Any other
 * count or type, or a dockable missing from VisibleDockables, gives false.
 */
using Avalonia.Data.Converters;
using Dock.Model.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MITEVEX.Views.Converters.Docking
{
    public class CanCloseLeftDockablesConverter : IMultiValueConverter
    {
        public static readonly CanCloseLeftDockablesConverter Instance = new CanCloseLeftDockablesConverter();

        public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values != null &&
                values.Count == 2)
            {
                if (values[0] is IDock dock)
                {
                    if (values[1] is IDockable dockable)
                    {
                        if (dock.VisibleDockables?.Contains(dockable) == true)
                        {
                            // True for any position after the first: with three visible dockables,
                            // index 0 gives false and indices 1 and 2 give true.
                            return dock.VisibleDockables.IndexOf(dockable) > 0;
                        }
                    }
                }
            }

            return false;
        }
    }
}
