namespace MITEVEX.ViewModels.Services;

public static class ObjectExtensions
{
    /// <summary>
    /// Runs an action on a value and hands the same value on, so it can finish an initializer.
    /// </summary>
    public static T Op<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
