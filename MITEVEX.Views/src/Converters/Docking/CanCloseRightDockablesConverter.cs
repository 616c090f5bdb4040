/*
 * Multi-binding converter that reports whether a dockable has other visible dockables to its right
 * in its dock. It takes the dock as the first value and the dockable as the second. A wrong count
 * or type, or a dockable missing from VisibleDockables, gives false.
 */
using Avalonia.Data.Converters;
using Dock.Model.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MITEVEX.Views.Converters.Docking
{
    public class CanCloseRightDockablesConverter : IMultiValueConverter
    {
        public static readonly CanCloseRightDockablesConverter Instance = new CanCloseRightDockablesConverter();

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
                            // True for any position before the last: with Count 3, index 2 gives
                            // false while indices 0 and 1 give true.
                            return dock.VisibleDockables.IndexOf(dockable) < dock.VisibleDockables.Count - 1;
                        }
                    }
                }
            }

            return false;
        }
    }
}
