/*
 * Finds the document dock inside a bound root dock by asking the root's dock factory for a
 * dockable that is an IDocumentDock.
 */
using Avalonia.Data.Converters;
using Dock.Model.Controls;
using System.Globalization;

namespace MITEVEX.Views.Converters;

public sealed class RootDockToDocumentDockConverter : IValueConverter
{
    public static RootDockToDocumentDockConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not IRootDock rootDock)
            return null;

        // A null factory, no match, or input that is not a root dock all yield null.
        return rootDock.Factory?.FindDockable(rootDock, dockable => dockable is IDocumentDock)
            as IDocumentDock;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
