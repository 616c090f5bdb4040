/*
 * Builds an object for any interface T with DispatchProxy, which sends every call to Invoke.
 * Members named in Create run the given delegate, and every other member returns the empty value
 * that Empty works out from its return type.
 */
using System.Reflection;
using System.Reactive.Linq;

namespace MITEVEX.ViewModels.Tests;

/// <summary>
/// A service the test does not exercise: every member answers an empty value (a finished task, no
/// items, false, null), except the members the test names, which run the given code.
/// </summary>
public class Stub<T> : DispatchProxy where T : class
{
    private Dictionary<string, Delegate> _members = new();

    public static T Create(params (string Member, Delegate Code)[] members)
    {
        // The proxy is typed as T, and the cast through object reaches its Stub<T> side to store
        // the members. A member named twice makes ToDictionary throw.
        var proxy = DispatchProxy.Create<T, Stub<T>>();
        ((Stub<T>)(object)proxy)._members = members.ToDictionary(x => x.Member, x => x.Code);
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (method == null)
            return null;
        // Getters arrive as get_Name, so a property is named in Create without the prefix. A
        // delegate that takes no parameters is called without the call's arguments.
        var name = method.Name.StartsWith("get_") ? method.Name[4..] : method.Name;
        if (_members.TryGetValue(name, out var code))
            return code.DynamicInvoke(code.Method.GetParameters().Length == 0 ? [] : args);
        return Empty(method.ReturnType);
    }

    public static object? Empty(Type type)
    {
        if (type == typeof(void))
            return null;
        if (type == typeof(Task))
            return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            // Recurses for the result type, so Task<List<int>> gives a finished task holding a new
            // empty List<int>, since List<int> is a concrete System.Collections type with a
            // parameterless constructor.
            var value = Empty(type.GetGenericArguments()[0]);
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, [value]);
        }
        if (type == typeof(string))
            return null;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IObservable<>))
            return typeof(Observable).GetMethod(nameof(Observable.Empty), 1, Type.EmptyTypes)!.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, []);
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            return Array.CreateInstance(type.GetGenericArguments()[0], 0);
        if (!type.IsValueType && !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null
            && (type.Namespace?.StartsWith("System.Collections") ?? false))
            return Activator.CreateInstance(type);
        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }
}
