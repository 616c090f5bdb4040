/*
 * Turns a property selector into an observable of that property's values. PropertyChanged events
 * that carry its member name, or no name at all, each make the compiled selector read the value
 * again.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reactive.Linq;

namespace MITEVEX.ViewModels.Helpers;

/// <summary>
/// Observes one property of an object that raises PropertyChanged, by the property's name.
/// </summary>
public static class PropertyChangedObservableExtensions
{
    public static IObservable<TProperty> ObservePropertyChanged<TSource, TProperty>(
        this TSource source,
        Expression<Func<TSource, TProperty>> property,
        bool notifyOnInitialValue = true)
        where TSource : INotifyPropertyChanged
    {
        // This cast fails unless the selector's body is a plain member access, such as x =>
        // x.Name.
        var name = ((MemberExpression)property.Body).Member.Name;
        var getter = property.Compile();

        var changes = Observable
            .FromEventPattern<PropertyChangedEventHandler, PropertyChangedEventArgs>(h => source.PropertyChanged += h, h => source.PropertyChanged -= h)
            .Where(e => string.IsNullOrEmpty(e.EventArgs.PropertyName) || e.EventArgs.PropertyName == name)
            .Select(_ => getter(source));

        // Defer reads the starting value at each subscription, not when the observable is built.
        return notifyOnInitialValue ? Observable.Defer(() => changes.StartWith(getter(source))) : changes;
    }
}
